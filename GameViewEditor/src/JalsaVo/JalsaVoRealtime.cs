/*
 * Renders a camera progressively: each frame it shifts the camera across a simulated aperture and
 * a sub-pixel pattern, renders one sample into CameraBufferRT, optionally reconstructs or streaks
 * it, and blends it into accumulationRT until previewPasses samples are stacked. Every frame that
 * adds samples also grades the stack through finalPassMat into rtDW, which a self-built
 * screen-space canvas window shows. Update compares the camera, lens settings, screen size and
 * lights with cached copies and restarts the stack through ForceRefresh when any differ;
 * LateUpdate then runs the render loop and applies denoiser output. A finished stack can be read
 * back and denoised on a worker thread, and a generation counter drops work that a restart has
 * made stale.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GaussianSplattingTorsavan.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Denoising;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Unity.Collections;
using UnityEngine.Events;

namespace JalsaVo
{
    /// <summary>
    /// Runs in edit mode as well as play mode, so Update, LateUpdate and OnValidate drive
    /// accumulation in the editor too; SetupCanvasUI and ShufflePoints branch on
    /// Application.isPlaying. The required Camera is the one fetched into cam and jittered for
    /// every sample.
    /// </summary>
    [ExecuteAlways]
    [RequireComponent(typeof(Camera))]
    [AddComponentMenu("JalsaVo/JalsaVo Realtime")]
    public class JalsaVoRealtime : MonoBehaviour
    {
        /// <summary>
        /// LoadLUT maps each value to a 3D lookup texture under Resources/ColorScience and binds it
        /// to finalPassMat as _dLUT. CustomLUT uses the customLUT field and falls back to the
        /// Neutral texture when that is null. AlexaARRILogC also sets the global _ArriLogC to 1,
        /// and Update sets it back to 0 every frame while any other value is selected.
        /// </summary>
        public enum FilmResponseType
        {
            KodakD55,
            KodakD60,
            KodakD65,
            FujiD55,
            FujiD60,
            FujiD65,
            Canon,
            BMPCC4K,
            AlexaARRILogC,
            REC709,
            Neutral,
            CustomLUT
        }

        /// <summary>
        /// LoadFilmSize turns each value into a filmSize number. Custom copies customFilmSize.
        /// Update calls LoadFilmSize again whenever enumFilmSize no longer matches OldEnumFilmSize.
        /// </summary>
        public enum FilmSize
        {
            _35mm,
            IMAX,
            HasselbladMediumFormat,
            _16mm,
            APS_C,
            MicroFourThirds,
            S9,
            iPhone,
            Custom
        }

        /// <summary>
        /// _180 and _360 set _360Rendering and take the cube-face path. Image uses one camera, or
        /// two side-by-side eyes when |IPD| exceeds 0.0001. Lightfield has no branch of its own, so
        /// it follows the monoscopic Image path in both GetSpatialViewDimensions and the render
        /// loop.
        /// </summary>
        public enum RenderingType
        {
            Image,
            Lightfield,
            _180,
            _360
        }

        /// <summary>
        /// Refilled by Update every frame with all active splat renderers. RenderCamera points each
        /// one at the camera that renders the current sample, then restores the camera it had
        /// before.
        /// </summary>
        public GaussianSplatRenderer[] gaussianSplatRenderers;

        /// <summary>
        /// Divides the visible sensor width when UpdateShaderGlobals computes irisRadius, so a
        /// smaller value gives larger aperture offsets and stronger defocus. It is also sent as the
        /// global _TorsavanAperture on every sample.
        /// </summary>
        public float fStop = 1.4f;
        /// <summary>
        /// The distance along the camera's forward axis where all sample cameras converge, so
        /// surfaces at this depth stay sharp. When useAutoFocus is on or focusTransform is set,
        /// Update overwrites it every frame.
        /// </summary>
        public float focusDistance = 5.0f;
        public Transform focusTransform;
        /// <summary>
        /// Takes precedence over focusTransform: when true, the distance comes from a ray cast
        /// through the screen centre by GetDistanceFromCamera.
        /// </summary>
        public bool useAutoFocus = false;
        /// <summary>
        /// The per-frame Lerp factor toward the new focus target. With 0.05, a jump from 3 to 10
        /// moves focusDistance to 3.35 on the first frame and keeps closing 5 percent of the
        /// remaining gap each frame after.
        /// </summary>
        public float focusSpeed = .05f;

        [Range(0f, 360f)]
        public float shutterAngle = 180f;

        // Performance tiering: view RT supersampling relative to window size (0.5 - 2.0)
        [Range(0.5f, 2.0f)]
        public float viewTextureSuperSample = 1f;

        // static
        [NonSerialized]
        [HideInInspector]
        public static float oldFocalDistance = 3f;
        /// <summary>
        /// Static, so every instance shares one value. UpdateShaderGlobals writes it and the render
        /// loop multiplies the aperture sample by it.
        /// </summary>
        public static float irisRadius;
        /// <summary>
        /// Static flag set to true after any sample has been rendered.
        /// </summary>
        public static bool ready = false;

        /// <summary>
        /// Choose which cube faces the _360/_180 path renders. Front is the camera's own view; the
        /// face loop maps index 0 to Right, 1 to Back, 2 to Left, 3 to Bottom and 4 to Up.
        /// </summary>
        public bool Front = true, Back = true, Left = true, Right = true, Up = true, Bottom = true;

        /// <summary>
        /// Overwritten by LoadFilmSize from enumFilmSize. It feeds visibleWidth in
        /// UpdateShaderGlobals and through it irisRadius, so a larger value widens the aperture at
        /// the same fStop.
        /// </summary>
        public float filmSize = 35f;
        public float customFilmSize = 35f;
        /// <summary>
        /// The aperture offset is scaled by (anamorphicRatio, 2 - anamorphicRatio). At 0.5 the
        /// horizontal spread is halved and the vertical spread is multiplied by 1.5, which
        /// stretches the bokeh vertically.
        /// </summary>
        [Range(.5f, 1f)]
        public float anamorphicRatio = 1;
        /// <summary>
        /// Multiplies only the vertical aperture offset, in both the golden-point and the
        /// random-disc sampling modes.
        /// </summary>
        public float tiltShift = 1f;
        /// <summary>
        /// Shapes the aperture through |sin(theta * bokehBlades / 2)|, which peaks bokehBlades
        /// times around the circle. GenerateGoldenAnglePoints and the random-disc branch use it the
        /// same way.
        /// </summary>
        public int bokehBlades = 6;
        /// <summary>
        /// The radius factor at blade peaks: a sample's radius is Lerp(1, bladeCurvature,
        /// bladeFactor). With 1 the aperture stays round; below 1 the peaks are pulled inward.
        /// </summary>
        public float bladeCurvature = 1f;
        /// <summary>
        /// In golden mode it lerps each point between its projection onto the unit circle (0, a
        /// ring) and its own position (1, a filled disc). In random mode it is the exponent on
        /// sqrt(random).
        /// </summary>
        public float bokehFill = 0.8f;
        /// <summary>
        /// Each flag becomes a float on finalPassMat or a shader global in UpdateShaderGlobals.
        /// zebras sends 0 to _zebras when true and 1 when false.
        /// </summary>
        public bool focusTest = false, focusAssist = false, zebras = false, wysiwyg = false;

        public FilmResponseType filmResponseType = FilmResponseType.Neutral;
        public FilmResponseType oldFilmResponseType = FilmResponseType.Neutral;
        /// <summary>
        /// Sent as the global _filmResponseValue.
        /// </summary>
        public float filmResponseInfluence = 1f;
        public float exposure = 1f;
        public float gamma = 1f;

        public float saturation = 1;

        /// <summary>
        /// Sent to finalPassMat as _NoiseD_A_Amount.
        /// </summary>
        public float noise = -0.5f;
        public float sharpenRadius = 1f;


        public RenderingType RenderType = RenderingType.Image;
        /// <summary>
        /// Any |IPD| above 0.0001 makes an Image render stereo side by side, and half of it offsets
        /// each eye or cube face. It also changes the buffer sizes chosen in
        /// GetSpatialViewDimensions.
        /// </summary>
        public float IPD = 0f;

        /// <summary>
        /// Recomputed from RenderType in Update, ForceRefresh and RebuildRenderTextures, so a value
        /// set in the inspector is overwritten.
        /// </summary>
        public bool _360Rendering;

        /// <summary>
        /// Becomes finalSteps, the number of samples in one stack, and the number of golden points.
        /// An odd value makes GenerateRotatedGridPoints return an empty pattern, so samples then
        /// get no sub-pixel jitter.
        /// </summary>
        [Range(1, 200)]
        public int previewPasses = 20;
        /// <summary>
        /// Passed with previewPasses to BatchCalculator.CalculateBatch, which decides how many
        /// samples each LateUpdate adds, and shown by the UI progress bar.
        /// </summary>
        [Range(0f, 1f)]
        public float previewBallance = 0.5f;

        /// <summary>
        /// batchGroups is the number of samples rendered per LateUpdate and finalSteps is the stack
        /// length. currentOptimizedSteps counts samples already in accumulationRT; ForceRefresh
        /// resets it to 0.
        /// </summary>
        [NonSerialized]
        public int batchGroups = 2, batchSize = 5, finalSteps = 20, currentOptimizedSteps;

        /// <summary>
        /// Cleared once the stack reaches finalSteps so the render loop stops; ForceRefresh sets it
        /// again.
        /// </summary>
        [NonSerialized]
        public bool active = true;

        /// <summary>
        /// Scales the sub-pixel jitter from aaPattern. Pattern points reach about 1.414 pixels from
        /// the centre, so 2 spreads samples up to about 2.8 pixels.
        /// </summary>
        [Range(0.1f, 3f)]
        public float antiAliasing = 1;

        /// <summary>
        /// Multiplies the CameraBufferRT size in monoscopic modes; 1.5 at a 1920×1080 screen gives
        /// a 2880×1620 buffer. accumulationRT stays at screen size.
        /// </summary>
        [Range(0.5f, 2.0f)]
        public float superSample = 1;

        public bool estimateViewFrustum = true;

        public float nearClipDistanceOffset = -0.01f;

        /// <summary>
        /// Update calls LoadFilmSize when this differs from OldEnumFilmSize, which LoadFilmSize
        /// then sets to match.
        /// </summary>
        public FilmSize enumFilmSize = FilmSize._35mm;
        public FilmSize OldEnumFilmSize = FilmSize._35mm;

        /// <summary>
        /// Used only by ReconstructSubFrame for the circle-of-confusion pass. It is separate from
        /// fStop, which drives the real aperture jitter.
        /// </summary>
        public float aperture = 1.4f;



        public float vignette = 0f;

        /// <summary>
        /// With the camera FOV and aspect, gives the focal length that ReconstructSubFrame
        /// computes.
        /// </summary>
        public float sensorWidth = 36f;
        /// <summary>
        /// When non-zero, GenerateGoldenAnglePoints stores radius × lensCurvature in each point's
        /// z. That z then takes part in the Normalize and distance steps that use the points.
        /// </summary>
        public float lensCurvature = 0f;

        public Texture3D customLUT;
        /// <summary>
        /// Update compares this with customLUT and reloads the LUT only when the reference changes.
        /// </summary>
        [NonSerialized]
        public Texture3D previousCustomLUT;

        /// <summary>
        /// Bound to finalPassMat as _dLUT by LoadLUT whenever it is not null.
        /// </summary>
        public Texture filmResponseTex;

        /// <summary>
        /// Sent to finalPassMat as _Temp; filmTint goes to _CTint.
        /// </summary>
        public float whiteBallance;
        public float filmTint;

        public float sharpen;

        public float sharpenThreshold = 0f;
        public float letterbox = 0f;

        /// <summary>
        /// When null, UpdateShaderGlobals writes fixed defaults to finalPassMat instead of the
        /// style's values, for example contrast 1 and midpoint 0.5 per channel.
        /// </summary>
        public FilmTransferStyle filmTransferStyle;

        /// <summary>
        /// Passed to the first streak pass as _Threshold; the second pass always uses 0.
        /// </summary>
        public float streakThreshold = 1f;
        /// <summary>
        /// The number of directions SnapToPolygon snaps the streak direction to; 360 gives
        /// one-degree steps.
        /// </summary>
        public int streakSidesD = 360;
        /// <summary>
        /// Blend from the raw aperture direction (0) to the snapped direction (1) in RenderStreaks.
        /// </summary>
        public float streakSoftness = 1f;

        /// <summary>
        /// Step size and sample count for the first and second streak blurs in RenderStreaks.
        /// </summary>
        public float streakStepSize1 = 10f;
        public float streakStepSize2 = 1f;
        public int streakSamples1 = 40;
        public int streakSamples2 = 20;
        public float streakPower1 = 1f;
        public float streakPower2 = 1f;

        /// <summary>
        /// When true, each monoscopic or stereo sample goes through the depth blit and
        /// ReconstructSubFrame instead of a plain copy into rtEffect.
        /// </summary>
        public bool sampleReconstruction = false;

        /// <summary>
        /// Chooses between stored golden-angle aperture points indexed by sample number and a fresh
        /// random point on the disc for each sample.
        /// </summary>
        public bool useGoldenCircleDistribution = true;

        // ---------------------------------------------------------------
        // Denoising (Unity Denoising Package)
        // ---------------------------------------------------------------
        [Header("=== Denoising (Unity Denoising Package) ===")]
        public bool useDenoiser = false;

        /// <summary>
        /// Passed to Denoiser.Init. If Init does not return Success, the worker thread logs an
        /// error and sets useDenoiser to false.
        /// </summary>
        public DenoiserType denoiserType = DenoiserType.MacOS;

        public DenoiserBase.FilterHint filterHint;

        /// <summary>
        /// Sent as the global _TorsavanDenoiserNoise and to both compositors on every sample.
        /// </summary>
        public float denoiserNoise = 0f;
        /// <summary>
        /// Sent as a global and used by ReconstructSubFrame as the chromatic shift.
        /// </summary>
        public float reconstructionChromaticAbberration;

        public bool customProjectionPlane = false;
        public GameObject projectionScreen;

        public bool setNearClipPlane = false;
        /// <summary>
        /// When assigned, _UseDistortionMapping is set to 1 and the texture is bound globally as
        /// _distortionMap; otherwise the flag is 0.
        /// </summary>
        public Texture2D distortionMap;

        /// <summary>
        /// A value of 0 skips the streak pass in the monoscopic and stereo paths; the 360 path
        /// checks it only for its front view.
        /// </summary>
        public float streakIntensity = 0;
        public float streakAngle = 0;

        /// <summary>
        /// Set by CheckRenderPipeline before LoadResources runs, which reads it to choose the
        /// depth-pass material.
        /// </summary>
        public bool usingHDRP = false;

        /// <summary>
        /// Aperture sample points, one per stack step, filled by GenerateGoldenAnglePoints.
        /// </summary>
        public Vector3[] goldenPoints;
        /// <summary>
        /// Sub-pixel jitter offsets, one per stack step, filled with goldenPoints.
        /// </summary>
        public Vector2[] aaPattern;

        /// <summary>
        /// Per-sample render target at the view resolution chosen in RebuildRenderTextures. Its
        /// contents are discarded after each sample.
        /// </summary>
        public RenderTexture CameraBufferRT;

        // --- Unity Denoising Package state ---
        Denoiser m_denoiser;
        Texture2D m_denoiseReadTex;           // GPU→CPU readback (main thread only)
        /// <summary>
        /// The size m_denoiser was set up for; a different readback size makes the worker build a
        /// new Denoiser.
        /// </summary>
        Vector2Int m_lastDenoiseResolution = Vector2Int.zero;
        NativeArray<Vector4> m_denoiseNativeBuffer;   // CPU-side buffer passed to denoiser
        int m_denoiseGeneration = 0;          // increments on Abort — background thread checks this to self-cancel
        int m_denoiseResultGeneration = 0;    // the generation at which the result buffer was produced
        volatile bool m_isDenoising = false;
        volatile bool m_hasDenoisedResultPending = false;   // set by bg thread, consumed on main thread
        /// <summary>
        /// Serialises worker threads' use of m_denoiser and m_denoiseNativeBuffer. CleanupDenoiser
        /// takes it too, so disposal waits for any worker still inside.
        /// </summary>
        readonly object m_denoiserLock = new object();
        /// <summary>
        /// Set when a denoise starts, so each finished stack is denoised at most once.
        /// AbortDenoising clears it so the next stack can be denoised.
        /// </summary>
        bool m_denoiseDoneForCurrentAccumulation = false;
        bool m_isDenoised = false;   // true after denoise result has been applied to display

        // --- Advanced UI ---
        public bool showInCanvasUI = true;
        /// <summary>
        /// When no canvas is assigned, SetupCanvasUI finds one named "JalsaVo View Canvas" or
        /// builds it only if this is true.
        /// </summary>
        public bool autoCreateCanvasUI = true;
        /// <summary>
        /// Gates Update's per-frame work and LateUpdate's rendering. SetRealtimeActive changes it
        /// and updates routing, the window and the toggle button to match.
        /// </summary>
        public bool isRealtimeActive = true;

        public Canvas renderViewCanvas;
        public JalsaVoViewUI renderViewUI;
        public TorsavanToggleRealtimeButton toggleRealtimeButton;

        /// <summary>
        /// Screen-sized stack that receives one blended sample per step. ForceRefresh clears it to
        /// black, and it is published as the global _AperturePass.
        /// </summary>
        public RenderTexture accumulationRT;
        /// <summary>
        /// Screen-sized final image shown in the canvas window and published as _TorsavanView; a
        /// finished denoise overwrites it.
        /// </summary>
        public RenderTexture rtDW;    // Torsavan View output
        /// <summary>
        /// rtEffect and rtDepth hold per-sample post-processing at view size; rt3 and unfilteredRt
        /// are screen-sized. rt3 is the intermediate between the two final passes.
        /// </summary>
        RenderTexture rt3, rtDepth, rtEffect, unfilteredRt;

        // Track RT resolution changes
        Vector2Int lastResolution = Vector2Int.zero;
        /// <summary>
        /// Kept with lastResolution, lastSuperSample, lastRenderType and lastIPD so
        /// RebuildRenderTextures can skip work when none of them changed.
        /// </summary>
        float lastViewTextureSuperSample = 1f;

        [Header("Background & Output")]
        public Camera backgroundCamera;

        [HideInInspector]
        public Camera cam;
        /// <summary>
        /// Loaded by LoadResources and bound to finalPassMat as _logo.
        /// </summary>
        public Texture logo;
        public bool useLogo = true;

        // Event Triggers

        public List<UnityEvent> triggerEvent = new List<UnityEvent>();

        // Light cache for dirty checking
        List<TrackedLightState> lastLightStates = new List<TrackedLightState>();

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------
        void Awake()
        {
            // CheckRenderPipeline must come first, because LoadResources inside
            // InitializeCoreComponents reads usingHDRP to choose the depth material.
            CheckRenderPipeline();
            InitializeCoreComponents();
            RebuildRenderTextures(true);
            EnsureCameraRouting();
        }

        /// <summary>
        /// Repeats Awake's setup, because OnDisable released every render texture and the component
        /// may be enabled again without another Awake. ForceRefresh then starts a fresh stack.
        /// </summary>
        void OnEnable()
        {
            CheckRenderPipeline();
            InitializeCoreComponents();
            RebuildRenderTextures(true);
            EnsureCameraRouting();

            if (showInCanvasUI)
            {
                SetupCanvasUI(false);
            }

            ForceRefresh();
        }

        /// <summary>
        /// Returns each soft light to the pose, colour and biases stored on it, undoing the
        /// per-sample jitter. With no array given, it searches the scene. Directional lights get
        /// back only rotation and biases; point and spot lights also get position and colour.
        /// Lights of other types are left alone.
        /// </summary>
        public void RestoreSoftLights(TorsavanSoftLight[] lights = null)
        {
            if (lights == null)
            {
                lights = FindObjectsByType<TorsavanSoftLight>(FindObjectsSortMode.None);
            }
            if (lights == null) return;
            
            foreach (var light in lights)
            {
                // Entries whose object or Light is gone are skipped, so a light destroyed
                // mid-stack does not stop the rest from being restored.
                if (light == null || light.lightL == null) continue;
                if (light.lightL.type == LightType.Directional)
                {
                    light.transform.localRotation = light.lightRot;
                    light.lightL.shadowBias = light.shadowBias;
                    light.lightL.shadowNormalBias = light.normalBias;
                }
                else if (light.lightL.type == LightType.Point || light.lightL.type == LightType.Spot)
                {
                    light.transform.localPosition = light.lightPos;
                    light.transform.localRotation = light.lightRot;
                    light.lightL.color = light.lightColor;
                    light.lightL.shadowBias = light.shadowBias;
                    light.lightL.shadowNormalBias = light.normalBias;
                }
                // Lights with a mesh refresh their shader properties so the mesh matches the
                // restored light.
                if (light.AddLightMesh)
                {
                    light.UpdateShaderProperties();
                }
            }
        }

        /// <summary>
        /// Releases the buffers, drops the denoiser and puts the soft lights back. It then gives
        /// the camera back to normal display, since realtime routing had disabled it and pointed it
        /// at CameraBufferRT.
        /// </summary>
        void OnDisable()
        {
            ReleaseAllRenderTextures();
            CleanupDenoiser();
            RestoreSoftLights();
            if (cam != null)
            {
                if (cam.targetTexture == CameraBufferRT)
                    cam.targetTexture = null;
                cam.enabled = true;
            }
        }

        /// <summary>
        /// Same teardown as OnDisable except that soft lights are not restored.
        /// </summary>
        void OnDestroy()
        {
            ReleaseAllRenderTextures();
            CleanupDenoiser();
            if (cam != null)
            {
                if (cam.targetTexture == CameraBufferRT)
                    cam.targetTexture = null;
                cam.enabled = true;
            }
        }

        // --- Camera Routing ---

        public void EnsureCameraRouting()
        {
            // Resolves the camera itself and, if needed, a background camera that shows the real
            // scene while the component renders off screen.
            if (cam == null) cam = GetComponent<Camera>();
            if (cam == null) return;

            // Auto-wire background camera if not assigned
            if (backgroundCamera == null)
            {
                // The first choice is a scene object named "Camera Scene View".
                GameObject bgGo = GameObject.Find("Camera Scene View");
                if (bgGo != null)
                    backgroundCamera = bgGo.GetComponent<Camera>();

                // Otherwise use any other camera that renders to the display
                if (backgroundCamera == null)
                {
                    // Otherwise the first active camera that is not this one and renders to the
                    // display is used.
                    Camera[] allCams = FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                    foreach (Camera c in allCams)
                    {
                        if (c != cam && c.targetTexture == null)  // scene-view camera renders to display
                        {
                            backgroundCamera = c;
                            break;
                        }
                    }
                }
            }

            // When realtime is off, the method only resolves cam and backgroundCamera and leaves
            // their enabled state and targets as they are.
            if (isRealtimeActive)
            {
                // REALTIME ON: Torsavan camera renders progressively into CameraBufferRT
                // (we set targetTexture = CameraBufferRT during render). It must be DISABLED
                // so Unity doesn't render it to the Game View directly.
                // backgroundCamera renders the real scene.
                if (CameraBufferRT != null && CameraBufferRT.IsCreated() && cam.targetTexture != CameraBufferRT)
                    cam.targetTexture = CameraBufferRT;
                if (cam.enabled)
                    cam.enabled = false;
                if (backgroundCamera != null)
                {
                    // The background camera is enabled and cleared of any target texture so it
                    // draws to the Game View.
                    if (!backgroundCamera.enabled) backgroundCamera.enabled = true;
                    if (backgroundCamera.targetTexture != null)
                        backgroundCamera.targetTexture = null;
                    
                    // The Torsavan listener is muted only when the background camera has its own
                    // listener, so there is always at least one listener.
                    AudioListener torsavanListener = cam.GetComponent<AudioListener>();
                    if (torsavanListener != null && backgroundCamera.GetComponent<AudioListener>() != null)
                    {
                        if (torsavanListener.enabled)
                            torsavanListener.enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// The order matters: routing is updated before the stack restarts, and turning off aborts
        /// the denoiser and puts the soft lights back, since LateUpdate will no longer run the loop
        /// that restores them.
        /// </summary>
        public void SetRealtimeActive(bool activeState)
        {
            isRealtimeActive = activeState;
            
            // Show/hide AdvancedPanel UI
            if (renderViewUI != null && renderViewUI.windowRect != null)
            {
                // The view window is found through the UI's windowRect, or by name under the
                // canvas when that reference is gone.
                renderViewUI.windowRect.gameObject.SetActive(activeState);
            }
            else if (renderViewCanvas != null)
            {
                Transform win = renderViewCanvas.transform.Find("JalsaVo View Window");
                if (win != null) win.gameObject.SetActive(activeState);
            }
            
            EnsureCameraRouting();
            
            if (isRealtimeActive)
            {
                ForceRefresh();
            }
            else
            {
                // Bumping the generation makes any readback or worker still running discard its
                // result.
                AbortDenoising();
                RestoreSoftLights();
            }
            
            // Visual refresh
            if (toggleRealtimeButton != null)
            {
                toggleRealtimeButton.UpdateVisual();
            }
        }

        public void ToggleRealtimeActive()
        {
            SetRealtimeActive(!isRealtimeActive);
        }

        /// <summary>
        /// Runs after inspector edits. RebuildRenderTextures rebuilds only when size-related
        /// settings changed, while ForceRefresh always restarts the stack so the new settings show
        /// at once.
        /// </summary>
        void OnValidate()
        {
            InitializeCoreComponents();
            RebuildRenderTextures();
            ForceRefresh();
        }

        // ------------------------------------------------------------------
        // Pipeline detection (BIRP vs URP vs HDRP)
        // ------------------------------------------------------------------
        void CheckRenderPipeline()
        {
            // Uses the project default pipeline asset and falls back to the current one when no
            // default is set.
            RenderPipelineAsset activePipeline = GraphicsSettings.defaultRenderPipeline;
            if (activePipeline == null)
                activePipeline = GraphicsSettings.currentRenderPipeline;

            if (activePipeline != null)
            {
                string pipelineName = activePipeline.GetType().ToString();

                // The pipeline is identified by matching its type name, so URP and HDRP types are
                // never referenced in this check.
                if (pipelineName.Contains("UniversalRenderPipelineAsset") || pipelineName.Contains("Universal"))
                {
                    usingHDRP = false;
                    HandleURP();
                    return;
                }
                else if (pipelineName.Contains("HDRenderPipelineAsset") || pipelineName.Contains("HighDefinition"))
                {
                    usingHDRP = true;
                    HandleHDRP();
                    return;
                }
            }
            // BRP / fallback — no special setup needed
        }

        void HandleURP()
        {
            if (cam == null) cam = GetComponent<Camera>();
            // Clears the motion-vector flag on the camera under URP.
            if (cam != null)
                cam.depthTextureMode &= ~DepthTextureMode.MotionVectors;
        }

        void HandleHDRP()
        {
            if (cam == null) cam = GetComponent<Camera>();
        }

        // ------------------------------------------------------------------
        // Inspector / setup overrides
        // ------------------------------------------------------------------

        public void InitializeCoreComponents()
        {
            if (cam == null) cam = GetComponent<Camera>();
            // Depth is requested on the camera so depth passes have a texture to read.
            if (cam != null) cam.depthTextureMode |= DepthTextureMode.Depth;
            LoadResources();
            LoadFilmSize();
            LoadLUT();
        }

        /// <summary>
        /// Loads every material by name from Resources. Any that is missing stays null; most users
        /// check for null, and the depth-pass material falls back to depthMat.
        /// </summary>
        void LoadResources()
        {
            // Shaders loaded via Resources.Load — no Camera.main dependency
            logo = Resources.Load("TorsavanHeader 1") as Texture;
            multipassMat = Resources.Load("TorsavanMultiPass", typeof(Material)) as Material;
            effectMat = Resources.Load("StreaksPass", typeof(Material)) as Material;
            clearPassMat = Resources.Load("TorsavanClearPass", typeof(Material)) as Material;
            finalPassMat = Resources.Load("TorsavanFinalPass", typeof(Material)) as Material;
            depthMat = Resources.Load("Torsavan_depthBuffer", typeof(Material)) as Material;
            BufferPassMat = Resources.Load("TorsavanBuffer", typeof(Material)) as Material;
            _360Compositor = Resources.Load("EquirectangularProjectionCustom", typeof(Material)) as Material;
            imageCompositorMat = Resources.Load("TorsavanImageCompositor", typeof(Material)) as Material;

            if (usingHDRP)
                HDRPDepthPassMat = Resources.Load("Torsavan_HDRP_depthBuffer", typeof(Material)) as Material;
            else
                HDRPDepthPassMat = Resources.Load("Torsavan_BIRP_depthBuffer", typeof(Material)) as Material;
            if (HDRPDepthPassMat == null) HDRPDepthPassMat = depthMat;

            streakMaterial = Resources.Load("Custom_PostProcessing_StreakWithSpectralRinging", typeof(Material)) as Material;
            compositeMaterial = Resources.Load("Custom_AdditiveComposite", typeof(Material)) as Material;
            cocMaterial = Resources.Load("COCVisualizerHDRP", typeof(Material)) as Material;
            AbberationMaterial = Resources.Load("OffsetByDepthPixelsHDRP", typeof(Material)) as Material;

            // The logo is bound only when both the material and the texture loaded.
            if (finalPassMat != null && logo != null)
                finalPassMat.SetTexture("_logo", logo);
        }

        /// <summary>
        /// Picks the per-view render size for spatial layouts, scaled by the clamped
        /// viewTextureSuperSample. For a 1920×1080 target at 1.0: 360 mono gives 480×270, 360
        /// stereo 480×540, 180 mono 960×270, 180 stereo 960×540, and stereo Image 960×1080. Other
        /// layouts return the target size unscaled.
        /// </summary>
        public void GetSpatialViewDimensions(int targetWidth, int targetHeight, out int viewWidth, out int viewHeight)
        {
            float ssKeep = Mathf.Clamp(viewTextureSuperSample, 0.5f, 2f);
            // IPD counts as stereo only above 0.0001 in magnitude, the same threshold the render
            // loop uses.
            bool isStereo = Mathf.Abs(IPD) > 0.0001f;

            if (RenderType == RenderingType._360)
            {
                if (isStereo)
                {
                    viewWidth = Mathf.Max(16, Mathf.RoundToInt((targetWidth / 4f) * ssKeep));
                    viewHeight = Mathf.Max(16, Mathf.RoundToInt((targetHeight / 2f) * ssKeep));
                }
                else
                {
                    viewWidth = Mathf.Max(16, Mathf.RoundToInt((targetWidth / 4f) * ssKeep));
                    viewHeight = Mathf.Max(16, Mathf.RoundToInt((targetHeight / 4f) * ssKeep));
                }
            }
            else if (RenderType == RenderingType._180)
            {
                if (isStereo)
                {
                    viewWidth = Mathf.Max(16, Mathf.RoundToInt((targetWidth / 2f) * ssKeep));
                    viewHeight = Mathf.Max(16, Mathf.RoundToInt((targetHeight / 2f) * ssKeep));
                }
                else
                {
                    viewWidth = Mathf.Max(16, Mathf.RoundToInt((targetWidth / 2f) * ssKeep));
                    viewHeight = Mathf.Max(16, Mathf.RoundToInt((targetHeight / 4f) * ssKeep));
                }
            }
            else if (RenderType == RenderingType.Image && isStereo)
            {
                // Stereo Image: two views side-by-side => half width per view, full height
                viewWidth = Mathf.Max(16, Mathf.RoundToInt((targetWidth / 2f) * ssKeep));
                viewHeight = Mathf.Max(16, Mathf.RoundToInt(targetHeight * ssKeep));
            }
            else
            {
                // Monoscopic 2D
                viewWidth = targetWidth;
                viewHeight = targetHeight;
            }

            // Ensure even dimensions
            viewWidth = Mathf.Max(16, viewWidth / 2 * 2);
            viewHeight = Mathf.Max(16, viewHeight / 2 * 2);
        }

        /// <summary>
        /// Covers every FilmSize value. OldEnumFilmSize is updated afterwards so Update stops
        /// calling this until the selection changes again.
        /// </summary>
        public void LoadFilmSize()
        {
            switch (enumFilmSize)
            {
                case FilmSize.IMAX:                  filmSize = 87.91f; break;
                case FilmSize._35mm:                 filmSize = 35f;    break;
                case FilmSize.HasselbladMediumFormat: filmSize = 87.91f; break;
                case FilmSize.APS_C:                 filmSize = 23.6f;  break;
                case FilmSize.MicroFourThirds:       filmSize = 17.30f; break;
                case FilmSize._16mm:                 filmSize = 10.26f; break;
                case FilmSize.S9:                    filmSize = 5.5f;   break;
                case FilmSize.iPhone:                filmSize = 4.8f;   break;
                case FilmSize.Custom:                filmSize = customFilmSize; break;
            }
            OldEnumFilmSize = enumFilmSize;
        }

        /// <summary>
        /// Resources.Load returns null for a missing asset; in that case finalPassMat keeps the
        /// _dLUT it had. Update only calls this for CustomLUT reference changes, and other
        /// selection changes reach it through OnValidate via InitializeCoreComponents.
        /// </summary>
        public void LoadLUT()
        {
            switch (filmResponseType)
            {
                case FilmResponseType.KodakD55:   filmResponseTex = Resources.Load("ColorScience/KodakD55_Texture3D", typeof(Texture)) as Texture; break;
                case FilmResponseType.KodakD60:   filmResponseTex = Resources.Load("ColorScience/KodakD60_Texture3D", typeof(Texture)) as Texture; break;
                case FilmResponseType.KodakD65:   filmResponseTex = Resources.Load("ColorScience/KodakD65_Texture3D", typeof(Texture)) as Texture; break;
                case FilmResponseType.FujiD55:    filmResponseTex = Resources.Load("ColorScience/FujiD55", typeof(Texture)) as Texture; break;
                case FilmResponseType.FujiD60:    filmResponseTex = Resources.Load("ColorScience/FujiD60", typeof(Texture)) as Texture; break;
                case FilmResponseType.FujiD65:    filmResponseTex = Resources.Load("ColorScience/FujiD65", typeof(Texture)) as Texture; break;
                case FilmResponseType.Canon:      filmResponseTex = Resources.Load("ColorScience/Canon_Texture3D", typeof(Texture)) as Texture; break;
                case FilmResponseType.AlexaARRILogC:
                    filmResponseTex = Resources.Load("ColorScience/AlexaLogC", typeof(Texture)) as Texture;
                    Shader.SetGlobalFloat("_ArriLogC", 1.0f);
                    break;
                case FilmResponseType.BMPCC4K:    filmResponseTex = Resources.Load("ColorScience/BMPCC4K_Texture3D", typeof(Texture)) as Texture; break;
                case FilmResponseType.REC709:     filmResponseTex = Resources.Load("ColorScience/Rec709_Texture3D", typeof(Texture)) as Texture; break;
                case FilmResponseType.Neutral:    filmResponseTex = Resources.Load("ColorScience/Neutral", typeof(Texture)) as Texture; break;
                case FilmResponseType.CustomLUT:
                    // A custom LUT without a texture falls back to the Neutral table.
                    if (customLUT != null) filmResponseTex = customLUT;
                    else filmResponseTex = Resources.Load("ColorScience/Neutral", typeof(Texture)) as Texture;
                    break;
            }

            if (finalPassMat != null && filmResponseTex != null)
                finalPassMat.SetTexture("_dLUT", filmResponseTex);

            oldFilmResponseType = filmResponseType;
        }

        // ------------------------------------------------------------------
        // Render Texture management
        // ------------------------------------------------------------------

        void RebuildRenderTextures(bool forceRecreate = false)
        {
            // The screen size is floored at 16 on each side, so a minimised or zero-sized window
            // still gets valid textures.
            int width = Mathf.Max(16, Screen.width);
            int height = Mathf.Max(16, Screen.height);
            Vector2Int newResolution = new Vector2Int(width, height);
            _360Rendering = RenderType == RenderingType._360 || RenderType == RenderingType._180;

            // Only rebuild if Screen resolution or ssKeep mode changed
            if (!forceRecreate
                && newResolution == lastResolution
                && Mathf.Approximately(lastSuperSample, superSample)
                && Mathf.Approximately(lastViewTextureSuperSample, viewTextureSuperSample)
                && lastRenderType == RenderType
                && Mathf.Approximately(lastIPD, IPD)
                && CameraBufferRT != null && CameraBufferRT.IsCreated()
                && accumulationRT != null && accumulationRT.IsCreated()
                && rtDW != null && rtDW.IsCreated())
            {
                return;
            }

            // Release old RTs first
            const RenderTextureFormat rtFormat = RenderTextureFormat.DefaultHDR;
            const int depthBits = 32;

            JalsaVoTextureManager.SafeRelease(ref CameraBufferRT);
            JalsaVoTextureManager.SafeRelease(ref accumulationRT);
            JalsaVoTextureManager.SafeRelease(ref rtDW);
            JalsaVoTextureManager.SafeRelease(ref rtEffect);
            JalsaVoTextureManager.SafeRelease(ref rtDepth);
            JalsaVoTextureManager.SafeRelease(ref rt3);
            JalsaVoTextureManager.SafeRelease(ref unfilteredRt);

            // Decoupled View Resolution: choose physical dimensions of the internal rendering buffers
            int viewW, viewH;
            // Spatial layouts use GetSpatialViewDimensions; monoscopic images scale the screen
            // size by superSample.
            if (_360Rendering || (RenderType == RenderingType.Image && Mathf.Abs(IPD) > 0.0001f))
            {
                GetSpatialViewDimensions(width, height, out viewW, out viewH);
            }
            else
            {
                // At 1920×1080 with superSample 0.5 the camera buffer is 960×540, while the stack
                // stays at 1920×1080; the blits resample between the two sizes.
                viewW = Mathf.Max(16, Mathf.RoundToInt(width * superSample));
                viewH = Mathf.Max(16, Mathf.RoundToInt(height * superSample));
            }

            // CameraBufferRT runs at viewW×viewH (dictated by Compositor geometry or superSample)
            // accumulationRT runs at Screen Native resolution (width×height)
            CameraBufferRT = JalsaVoTextureManager.CreatePersistent(viewW, viewH, depthBits, rtFormat, RenderTextureReadWrite.Linear, "TorsavanRT_CameraBuffer");
            // The stack and final image are always screen-sized, whatever size the per-sample
            // buffers use.
            accumulationRT = JalsaVoTextureManager.CreatePersistent(width, height, depthBits, rtFormat, RenderTextureReadWrite.Linear, "TorsavanRT_Accumulation");

            rtDW = JalsaVoTextureManager.CreatePersistent(width, height, depthBits, rtFormat, RenderTextureReadWrite.Linear, "TorsavanRT_PreviewDW");
            rtDW.filterMode = FilterMode.Bilinear;

            rtEffect = JalsaVoTextureManager.CreatePersistent(viewW, viewH, 0, rtFormat, RenderTextureReadWrite.Linear, "TorsavanRT_Effect");
            rtDepth = JalsaVoTextureManager.CreatePersistent(viewW, viewH, 0, rtFormat, RenderTextureReadWrite.Linear, "TorsavanRT_Depth");
            rt3 = JalsaVoTextureManager.CreatePersistent(width, height, 0, rtFormat, RenderTextureReadWrite.Linear, "TorsavanRT_rt3");
            unfilteredRt = JalsaVoTextureManager.CreatePersistent(width, height, 0, rtFormat, RenderTextureReadWrite.Linear, "TorsavanRT_unfiltered");

            // The new textures are published at once, because shaders read them through globals
            // rather than per-material bindings.
            Shader.SetGlobalTexture("_AperturePass", accumulationRT);
            Shader.SetGlobalTexture("_TorsavanView", rtDW);

            // Update tracking
            lastResolution = newResolution;
            lastSuperSample = superSample;
            lastViewTextureSuperSample = viewTextureSuperSample;
            lastRenderType = RenderType;
            lastIPD = IPD;

            if (renderViewUI != null)
            {
                // The UI is given the new rtDW, since the old texture was just released.
                renderViewUI.SetTexture(rtDW);
            }
        }

        /// <summary>
        /// Detaches the camera first so it never targets a released texture. Zeroing lastResolution
        /// makes the next size check see a change and rebuild.
        /// </summary>
        void ReleaseAllRenderTextures()
        {
            if (cam != null && cam.targetTexture == CameraBufferRT)
                cam.targetTexture = null;
            JalsaVoTextureManager.SafeRelease(ref CameraBufferRT);
            JalsaVoTextureManager.SafeRelease(ref accumulationRT);
            JalsaVoTextureManager.SafeRelease(ref rtDW);
            JalsaVoTextureManager.SafeRelease(ref rtEffect);
            JalsaVoTextureManager.SafeRelease(ref rtDepth);
            JalsaVoTextureManager.SafeRelease(ref rt3);
            JalsaVoTextureManager.SafeRelease(ref unfilteredRt);
            lastResolution = Vector2Int.zero;
        }

        // ------------------------------------------------------------------
        // Denoiser lifecycle
        // ------------------------------------------------------------------
        RenderingType lastRenderType;
        float lastIPD = 0f;
        /// <summary>
        /// The light count seen last time; a different count rebuilds the whole light snapshot.
        /// </summary>
        int lastLightCount = 0;

        /// <summary>
        /// Cancel any in-flight background denoise work and reset denoiser state.
        /// Call this whenever the accumulation restarts so the result isn't applied to stale data.
        /// </summary>
        public void AbortDenoising()
        {
            m_denoiseGeneration++;           // background threads will see mismatch and exit
            m_isDenoising = false;
            m_hasDenoisedResultPending = false;
            // Clearing this lets the next finished stack start a new denoise.
            m_denoiseDoneForCurrentAccumulation = false;
            m_isDenoised = false;
        }

        // ------------------------------------------------------------------
        // Threaded denoise pipeline
        //   Main thread: AsyncGPUReadback → native array → Task.Run
        //   Worker thread: Denoiser.DenoiseRequest/GetResults
        //   LateUpdate: poll for result → upload to rtDW
        // ------------------------------------------------------------------

        /// <summary>
        /// Kick off the denoise pipeline.
        /// 
        /// 1) Main thread: AsyncGPUReadback copies rtDW → native buffer
        /// 2) Callback on main thread: spawn Task.Run with (buffer, resolution)
        /// 3) Worker thread: denoise using Denoiser API
        /// 4) Main thread polls for result in LateUpdate
        /// </summary>
        void StartThreadedDenoise()
        {
            // Does nothing when denoising is off or rtDW does not exist on the GPU.
            if (!useDenoiser || rtDW == null || !rtDW.IsCreated()) return;

            // The flags are set before the request so LateUpdate will not start a second denoise
            // while this one runs.
            m_isDenoising = true;
            m_denoiseDoneForCurrentAccumulation = true;
            m_isDenoised = false;

            // The generation is captured so the callback and the worker can tell whether a restart
            // happened after the request.
            int gen = ++m_denoiseGeneration;
            // The size is captured at request time, because rtDW may be rebuilt at another size
            // before the callback runs.
            int w = rtDW.width;
            int h = rtDW.height;

            // Async GPU readback: copy from GPU to NativeArray without blocking main thread
            AsyncGPUReadback.Request(rtDW, 0, TextureFormat.RGBAFloat,
                (AsyncGPUReadbackRequest request) =>
                {
                    // The callback receives the generation and size captured when the request was
                    // made.
                    OnDenoiseReadbackComplete(request, gen, w, h);
                });
        }

        /// <summary>
        /// Called from AsyncGPUReadback callback on the main thread.
        /// Extracts native data, spawns background Task for actual denoising.
        /// </summary>
        void OnDenoiseReadbackComplete(AsyncGPUReadbackRequest request, int gen, int w, int h)
        {
            // Stale or failed request — silently discard
            if (gen != m_denoiseGeneration || !m_isDenoising || request.hasError || !useDenoiser)
            {
                // The busy flag is cleared only if this request is still current, since a newer
                // request owns it otherwise.
                if (gen == m_denoiseGeneration) m_isDenoising = false;
                return;
            }

            // RGBAFloat readback yields one Vector4 per pixel, so the data length must equal width
            // × height; a 960×540 readback must hold 518,400 entries.
            int pixelCount = w * h;
            NativeArray<Vector4> gpuData = request.GetData<Vector4>(0);

            if (gpuData.Length != pixelCount)
            {
                m_isDenoising = false;
                return;
            }

            // Copy to our denoise buffer
            if (!m_denoiseNativeBuffer.IsCreated || m_denoiseNativeBuffer.Length != pixelCount)
            {
                if (m_denoiseNativeBuffer.IsCreated) m_denoiseNativeBuffer.Dispose();
                m_denoiseNativeBuffer = new NativeArray<Vector4>(pixelCount, Allocator.Persistent);
            }
            // The readback data is copied into the buffer the worker will read and overwrite.
            NativeArray<Vector4>.Copy(gpuData, m_denoiseNativeBuffer, pixelCount);

            // Spawn background task: Denoiser work happens off main thread
            Task.Run(() => RunDenoiseThread(gen, w, h));
        }

        /// <summary>
        /// Runs on a Thread Pool thread. Uses Denoiser API.
        /// Self-cancels if m_denoiseGeneration changes.
        /// </summary>
        void RunDenoiseThread(int gen, int width, int height)
        {
            // Abort early if already stale
            if (gen != m_denoiseGeneration) return;

            // Denoiser access is serialized via lock
            lock (m_denoiserLock)
            {
                // Re-check after acquiring lock (another thread may have restarted)
                if (gen != m_denoiseGeneration) return;

                // Every failure path clears the busy flag only when this run is still current, so
                // a stale worker cannot clear a newer run's flag.
                try
                {
                    // A Denoiser is built on first use and rebuilt whenever the image size differs
                    // from the one it was set up for.
                    if (m_denoiser == null || m_lastDenoiseResolution != new Vector2Int(width, height))
                    {
                        if (m_denoiser != null)
                        {
                            m_denoiser.DisposeDenoiser();
                            m_denoiser = null;
                        }
                        m_denoiser = new Denoiser();
                        DenoiserBase.State initState = m_denoiser.Init(denoiserType, width, height, 0, 0, filterHint);
                        if (initState != DenoiserBase.State.Success)
                        {
                            Debug.LogError($"[JalsaVoRealtime] Denoiser.Init failed: {initState}. Disabling denoising.");
                            m_denoiser = null;
                            // Denoising stays off after a failed Init until useDenoiser is set to
                            // true again; this write comes from the worker thread.
                            useDenoiser = false;
                            m_isDenoising = false;
                            return;
                        }
                        m_lastDenoiseResolution = new Vector2Int(width, height);
                    }

                    // The generation is re-checked between steps so a restart stops the work as
                    // early as possible.
                    if (gen != m_denoiseGeneration) return;

                    // The colour buffer is handed to the denoiser; GetResults then writes the
                    // denoised pixels back into the same buffer.
                    var denoiseState = m_denoiser.DenoiseRequest("color", m_denoiseNativeBuffer);
                    if (denoiseState != DenoiserBase.State.Success)
                    {
                        if (gen == m_denoiseGeneration) m_isDenoising = false;
                        return;
                    }

                    if (gen != m_denoiseGeneration) return;

                    var resultState = m_denoiser.GetResults(m_denoiseNativeBuffer);
                    if (resultState != DenoiserBase.State.Success)
                    {
                        if (gen == m_denoiseGeneration) m_isDenoising = false;
                        return;
                    }

                    if (gen != m_denoiseGeneration) return;

                    // The result generation is written before the volatile pending flag, so the
                    // main thread, which reads the flag first, sees the generation that goes with
                    // it.
                    m_denoiseResultGeneration = gen;
                    m_hasDenoisedResultPending = true;
                }
                catch (Exception ex)
                {
                    // Any exception is logged, and the busy flag is cleared only when this run is
                    // still current.
                    Debug.LogError("[JalsaVoRealtime] Background denoiser exception: " + ex.Message);
                    if (gen == m_denoiseGeneration) m_isDenoising = false;
                }
            }
        }

        /// <summary>
        /// MUST be called on the main thread. Consumes the background thread's result
        /// and uploads it to the GPU RenderTexture.
        /// </summary>
        void CheckPendingDenoisedResult()
        {
            // The flag is consumed before anything else, so each result is handled at most once.
            if (!m_hasDenoisedResultPending) return;
            m_hasDenoisedResultPending = false;

            // A result is applied only if no restart happened since the request, realtime is still
            // on, and rtDW still exists.
            if (m_denoiseResultGeneration == m_denoiseGeneration &&
                isRealtimeActive &&
                rtDW != null && rtDW.IsCreated())
            {
                int w = rtDW.width;
                int h = rtDW.height;

                // The upload texture is reused while its size matches rtDW and recreated in linear
                // RGBAFloat otherwise.
                if (m_denoiseReadTex == null || m_denoiseReadTex.width != w || m_denoiseReadTex.height != h)
                {
                    if (m_denoiseReadTex != null) UnityEngine.Object.DestroyImmediate(m_denoiseReadTex);
                    m_denoiseReadTex = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
                    m_denoiseReadTex.name = "Torsavan_DenoiseReadback";
                }

                // The denoised buffer is uploaded and copied over rtDW. The render loop only
                // writes rtDW while a stack is active, so the denoised image stays on screen until
                // the next restart.
                m_denoiseReadTex.LoadRawTextureData<Vector4>(m_denoiseNativeBuffer);
                m_denoiseReadTex.Apply();
                Graphics.Blit(m_denoiseReadTex, rtDW);

                m_isDenoised = true;
            }
            // The busy flag is cleared even when the result was discarded, so a later stack can
            // denoise again.
            m_isDenoising = false;
        }

        /// <summary>
        /// Aborts first so workers stop at their next generation check. The lock then waits for any
        /// worker still inside before disposing the denoiser, the native buffer and the upload
        /// texture.
        /// </summary>
        void CleanupDenoiser()
        {
            AbortDenoising();
            lock (m_denoiserLock)
            {
                if (m_denoiser != null)
                {
                    m_denoiser.DisposeDenoiser();
                    m_denoiser = null;
                }
                if (m_denoiseNativeBuffer.IsCreated) m_denoiseNativeBuffer.Dispose();
                if (m_denoiseReadTex != null)
                {
                    UnityEngine.Object.DestroyImmediate(m_denoiseReadTex);
                    m_denoiseReadTex = null;
                }
                m_lastDenoiseResolution = Vector2Int.zero;
            }
        }


        /// <summary>
        /// Restarts progressive rendering: buffers are rebuilt if needed, the sample count goes
        /// back to 0, rendering is reactivated, pending denoise work is invalidated and the stack
        /// is cleared.
        /// </summary>
        public void ForceRefresh()
        {
            _360Rendering = RenderType == RenderingType._360 || RenderType == RenderingType._180;

            // Only rebuild RTs if resolution changed
            RebuildRenderTextures();

            // With the count at 0, the next LateUpdate snapshots the soft lights again and starts
            // a new stack.
            currentOptimizedSteps = 0;
            active = true;
            AbortDenoising();

            // Clear accumulationRT to black for fresh progressive accumulation.
            // Must be done AFTER RebuildRenderTextures() because rebuilding
            // can swap the accumulationRT instance.
            if (accumulationRT != null && accumulationRT.IsCreated())
            {
                // The active render target is saved and restored around the clear, so other
                // rendering is left untouched.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = accumulationRT;
                GL.Clear(true, true, Color.clear);
                RenderTexture.active = prev;
            }
        }


        // ------------------------------------------------------------------
        // Canvas UI
        // ------------------------------------------------------------------
        public void SetupCanvasUI(bool forceRecreate = false)
        {
            // When forced, any existing canvas is destroyed: the referenced one, or else the one
            // found by name.
            if (forceRecreate)
            {
                // Explicit force-recreate: destroy any existing canvas
                if (renderViewCanvas != null)
                {
                    // Destroy is deferred and only valid in play mode, so edit mode uses
                    // DestroyImmediate.
                    if (Application.isPlaying)
                        Destroy(renderViewCanvas.gameObject);
                    else
                        DestroyImmediate(renderViewCanvas.gameObject);
                    renderViewCanvas = null;
                    renderViewUI = null;
                }
                else
                {
                    GameObject existing = GameObject.Find("JalsaVo View Canvas");
                    if (existing != null)
                    {
                        if (Application.isPlaying)
                            Destroy(existing);
                        else
                            DestroyImmediate(existing);
                    }
                }
            }

            // Finds an existing canvas by name before building one, so a scene that already has
            // one is reused rather than duplicated.
            if (renderViewCanvas == null && autoCreateCanvasUI)
            {
                // Try to find by name first (handles recompilation after assembly reload)
                GameObject existingCanvasGO = GameObject.Find("JalsaVo View Canvas");
                if (existingCanvasGO != null)
                {
                    renderViewCanvas = existingCanvasGO.GetComponent<Canvas>();
                    renderViewUI = existingCanvasGO.GetComponentInChildren<JalsaVoViewUI>();
                    if (renderViewUI != null)
                    {
                        // A reused UI keeps its renderer reference if set and only gets this
                        // component when it has none.
                        if (renderViewUI.realtimeRenderer == null)
                            renderViewUI.realtimeRenderer = this;
                        // Re-wire: ensure buttons have their callbacks attached
                        renderViewUI.WireButtons();
                    }
                }
                else
                {
                    // ---- Build Canvas ----
                    GameObject canvasGO = new GameObject("JalsaVo View Canvas");
                    renderViewCanvas = canvasGO.AddComponent<Canvas>();
                    // A screen-space overlay at sorting order 50 draws above overlay canvases with
                    // lower order.
                    renderViewCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    renderViewCanvas.sortingOrder = 50;

                    CanvasScaler scaler = canvasGO.AddComponent<CanvasScaler>();
                    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                    // All sizes below are in units of a 1920×1080 reference, scaled to the real
                    // screen.
                    scaler.referenceResolution = new Vector2(1920f, 1080f);

                    canvasGO.AddComponent<GraphicRaycaster>();

                    // ---- Window Panel (floating, no full-screen overlay) ----
                    GameObject windowGO = new GameObject("JalsaVo View Window");
                    windowGO.transform.SetParent(canvasGO.transform, false);
                    RectTransform winRT = windowGO.AddComponent<RectTransform>();
                    winRT.anchorMin = new Vector2(0.5f, 0.5f);
                    winRT.anchorMax = new Vector2(0.5f, 0.5f);
                    winRT.pivot = new Vector2(0.5f, 0.5f);
                    winRT.sizeDelta = new Vector2(960f, 560f);  // default 16:9 window
                    winRT.anchoredPosition = Vector2.zero;

                    Image windowImg = windowGO.AddComponent<Image>();
                    windowImg.color = new Color(0.12f, 0.12f, 0.15f, 0.96f);  // dark navy

                    // The view UI receives references to every part built below so it can drive
                    // them later.
                    renderViewUI = windowGO.AddComponent<JalsaVoViewUI>();
                    renderViewUI.windowRect = winRT;
                    renderViewUI.realtimeRenderer = this;

                    // ---- Header Bar (drag handle) ----
                    GameObject headerGO = new GameObject("HeaderBar");
                    headerGO.transform.SetParent(windowGO.transform, false);
                    RectTransform headerRT = headerGO.AddComponent<RectTransform>();
                    headerRT.anchorMin = new Vector2(0f, 1f);
                    headerRT.anchorMax = new Vector2(1f, 1f);
                    headerRT.pivot = new Vector2(0.5f, 1f);
                    headerRT.sizeDelta = new Vector2(0f, 34f);
                    headerRT.anchoredPosition = Vector2.zero;

                    Image headerImg = headerGO.AddComponent<Image>();
                    headerImg.color = new Color(0.18f, 0.18f, 0.22f, 1f);

                    // The header doubles as a drag handle that moves the whole window.
                    TorsavanWindowDragHandle dragHandle = headerGO.AddComponent<TorsavanWindowDragHandle>();
                    dragHandle.targetWindow = winRT;
                    dragHandle.viewUI = renderViewUI;
                    renderViewUI.headerRect = headerRT;

                    // The runtime font is tried first, with the older built-in font as a fallback.
                    Font uiFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                    if (uiFont == null) uiFont = Resources.GetBuiltinResource<Font>("Arial.ttf");

                    // Title Text
                    GameObject titleGO = new GameObject("Title");
                    titleGO.transform.SetParent(headerGO.transform, false);
                    Text titleText = titleGO.AddComponent<Text>();
                    titleText.font = uiFont;
                    titleText.fontSize = 13;
                    titleText.fontStyle = FontStyle.Bold;
                    titleText.text = "  JALSAVO VIEW (REALTIME)";
                    titleText.color = new Color(0.95f, 0.95f, 0.95f, 1f);
                    titleText.alignment = TextAnchor.MiddleLeft;
                    titleText.raycastTarget = false;
                    RectTransform titleRT = titleGO.GetComponent<RectTransform>();
                    titleRT.anchorMin = new Vector2(0f, 0f);
                    titleRT.anchorMax = new Vector2(0.6f, 1f);
                    titleRT.offsetMin = new Vector2(8f, 0f);
                    titleRT.offsetMax = Vector2.zero;
                    renderViewUI.titleText = titleText;

                    // Refresh button
                    GameObject refreshGO = new GameObject("RefreshButton");
                    refreshGO.transform.SetParent(headerGO.transform, false);
                    RectTransform refreshRT = refreshGO.AddComponent<RectTransform>();
                    refreshRT.anchorMin = new Vector2(1f, 0.5f);
                    refreshRT.anchorMax = new Vector2(1f, 0.5f);
                    refreshRT.pivot = new Vector2(1f, 0.5f);
                    refreshRT.sizeDelta = new Vector2(68f, 24f);
                    // Buttons are right-anchored, right to left: close spans -34 to -8, maximize
                    // -64 to -38, refresh -136 to -68.
                    refreshRT.anchoredPosition = new Vector2(-68f, 0f);

                    Image refreshImg = refreshGO.AddComponent<Image>();
                    refreshImg.color = new Color(0.28f, 0.3f, 0.38f, 1f);

                    Button refreshBtn = refreshGO.AddComponent<Button>();
                    ColorBlock refreshColors = refreshBtn.colors;
                    refreshColors.highlightedColor = new Color(0.38f, 0.42f, 0.55f, 1f);
                    refreshColors.pressedColor = new Color(0.2f, 0.22f, 0.3f, 1f);
                    refreshBtn.colors = refreshColors;
                    renderViewUI.refreshButton = refreshBtn;

                    GameObject rfTextGO = new GameObject("Text");
                    rfTextGO.transform.SetParent(refreshGO.transform, false);
                    Text rfText = rfTextGO.AddComponent<Text>();
                    rfText.font = uiFont;
                    rfText.fontSize = 11;
                    rfText.text = "Refresh";
                    rfText.color = Color.white;
                    rfText.alignment = TextAnchor.MiddleCenter;
                    rfText.raycastTarget = false;
                    RectTransform rfTextRT = rfTextGO.GetComponent<RectTransform>();
                    rfTextRT.anchorMin = Vector2.zero;
                    rfTextRT.anchorMax = Vector2.one;
                    rfTextRT.offsetMin = Vector2.zero;
                    rfTextRT.offsetMax = Vector2.zero;

                    // Maximize / Restore button
                    GameObject maxBtnGO = new GameObject("MaximizeButton");
                    maxBtnGO.transform.SetParent(headerGO.transform, false);
                    RectTransform maxRT = maxBtnGO.AddComponent<RectTransform>();
                    maxRT.anchorMin = new Vector2(1f, 0.5f);
                    maxRT.anchorMax = new Vector2(1f, 0.5f);
                    maxRT.pivot = new Vector2(1f, 0.5f);
                    maxRT.sizeDelta = new Vector2(26f, 24f);
                    maxRT.anchoredPosition = new Vector2(-38f, 0f);

                    Image maxImg = maxBtnGO.AddComponent<Image>();
                    maxImg.color = new Color(0.28f, 0.3f, 0.38f, 1f);

                    Button maxBtn = maxBtnGO.AddComponent<Button>();
                    // The maximize button reuses the refresh colours.
                    maxBtn.colors = refreshColors;
                    renderViewUI.maximizeButton = maxBtn;

                    GameObject maxTxtGO = new GameObject("Text");
                    maxTxtGO.transform.SetParent(maxBtnGO.transform, false);
                    Text maxTxt = maxTxtGO.AddComponent<Text>();
                    maxTxt.font = uiFont;
                    maxTxt.fontSize = 12;
                    maxTxt.text = "⛶";
                    maxTxt.color = Color.white;
                    maxTxt.alignment = TextAnchor.MiddleCenter;
                    maxTxt.raycastTarget = false;
                    RectTransform maxTxtRT = maxTxtGO.GetComponent<RectTransform>();
                    maxTxtRT.anchorMin = Vector2.zero;
                    maxTxtRT.anchorMax = Vector2.one;
                    maxTxtRT.offsetMin = Vector2.zero;
                    maxTxtRT.offsetMax = Vector2.zero;

                    // Close button
                    GameObject closeGO = new GameObject("CloseButton");
                    closeGO.transform.SetParent(headerGO.transform, false);
                    RectTransform closeRT = closeGO.AddComponent<RectTransform>();
                    closeRT.anchorMin = new Vector2(1f, 0.5f);
                    closeRT.anchorMax = new Vector2(1f, 0.5f);
                    closeRT.pivot = new Vector2(1f, 0.5f);
                    closeRT.sizeDelta = new Vector2(26f, 24f);
                    closeRT.anchoredPosition = new Vector2(-8f, 0f);

                    Image closeImg = closeGO.AddComponent<Image>();
                    closeImg.color = new Color(0.35f, 0.22f, 0.22f, 1f);

                    Button closeBtn = closeGO.AddComponent<Button>();
                    // ColorBlock is a struct, so this is a copy and changing it leaves the refresh
                    // colours alone.
                    ColorBlock closeColors = refreshColors;
                    closeColors.highlightedColor = new Color(0.55f, 0.25f, 0.25f, 1f);
                    closeColors.pressedColor = new Color(0.22f, 0.14f, 0.14f, 1f);
                    closeBtn.colors = closeColors;
                    renderViewUI.closeButton = closeBtn;

                    GameObject closeTextGO = new GameObject("Text");
                    closeTextGO.transform.SetParent(closeGO.transform, false);
                    Text closeText = closeTextGO.AddComponent<Text>();
                    closeText.font = uiFont;
                    closeText.fontSize = 12;
                    closeText.text = "✕";
                    closeText.color = Color.white;
                    closeText.alignment = TextAnchor.MiddleCenter;
                    closeText.raycastTarget = false;
                    RectTransform closeTextRT = closeTextGO.GetComponent<RectTransform>();
                    closeTextRT.anchorMin = Vector2.zero;
                    closeTextRT.anchorMax = Vector2.one;
                    closeTextRT.offsetMin = Vector2.zero;
                    closeTextRT.offsetMax = Vector2.zero;

                    // ---- Progress Bar ----
                    GameObject progBarGO = new GameObject("ProgressBar");
                    progBarGO.transform.SetParent(windowGO.transform, false);
                    RectTransform progRT = progBarGO.AddComponent<RectTransform>();
                    progRT.anchorMin = new Vector2(0f, 1f);
                    progRT.anchorMax = new Vector2(1f, 1f);
                    progRT.pivot = new Vector2(0.5f, 1f);
                    progRT.sizeDelta = new Vector2(0f, 6f);
                    // The 6-unit progress bar sits directly below the 34-unit header.
                    progRT.anchoredPosition = new Vector2(0f, -34f);

                    Image progBg = progBarGO.AddComponent<Image>();
                    progBg.color = new Color(0.08f, 0.08f, 0.10f, 1f);

                    // The slider is display-only; the view UI sets its value.
                    Slider slider = progBarGO.AddComponent<Slider>();
                    slider.minValue = 0f;
                    slider.maxValue = 1f;
                    slider.interactable = false;

                    GameObject fillGO = new GameObject("Fill");
                    fillGO.transform.SetParent(progBarGO.transform, false);
                    RectTransform fillRT = fillGO.AddComponent<RectTransform>();
                    fillRT.anchorMin = Vector2.zero;
                    // The fill starts with zero width; the slider moves its anchors as the value
                    // changes.
                    fillRT.anchorMax = new Vector2(0f, 1f);
                    fillRT.pivot = new Vector2(0f, 0.5f);
                    fillRT.offsetMin = Vector2.zero;
                    fillRT.offsetMax = Vector2.zero;

                    Image fillImg = fillGO.AddComponent<Image>();
                    fillImg.color = new Color(0.20f, 0.60f, 1.00f, 0.95f);
                    slider.fillRect = fillRT;
                    renderViewUI.progressBar = slider;
                    renderViewUI.progressFillImage = fillImg;

                    // ---- View Content (clips the render view, letterboxed) ----
                    GameObject viewContentGO = new GameObject("ViewContent");
                    viewContentGO.transform.SetParent(windowGO.transform, false);
                    RectTransform vcontRT = viewContentGO.AddComponent<RectTransform>();
                    vcontRT.anchorMin = Vector2.zero;
                    vcontRT.anchorMax = Vector2.one;
                    vcontRT.offsetMin = new Vector2(4f, 4f);
                    // A 4-unit margin on three sides and 40 at the top leave room for the 34-unit
                    // header and the 6-unit progress bar.
                    vcontRT.offsetMax = new Vector2(-4f, -40f);

                    RawImage viewRaw = viewContentGO.AddComponent<RawImage>();
                    viewRaw.raycastTarget = true;

                    // The view keeps a fixed 16:9 shape inside the window, whatever rtDW's own
                    // aspect is.
                    AspectRatioFitter fitter = viewContentGO.AddComponent<AspectRatioFitter>();
                    fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
                    fitter.aspectRatio = 16f / 9f;
                    renderViewUI.viewRawImage = viewRaw;

                    // ---- Click Trigger ----
                    TorsavanViewClickTrigger clickTrigger = viewContentGO.AddComponent<TorsavanViewClickTrigger>();
                    clickTrigger.renderer = this;
                    clickTrigger.viewUI = renderViewUI;

                    // ---- Status Text ----
                    GameObject statusGO = new GameObject("StatusText");
                    statusGO.transform.SetParent(viewContentGO.transform, false);
                    Text statusText = statusGO.AddComponent<Text>();
                    statusText.font = uiFont;
                    statusText.fontSize = 12;
                    statusText.color = new Color(1f, 1f, 1f, 0.85f);
                    statusText.alignment = TextAnchor.LowerLeft;
                    statusText.raycastTarget = false;
                    RectTransform statusRT = statusGO.GetComponent<RectTransform>();
                    statusRT.anchorMin = new Vector2(0f, 0f);
                    statusRT.anchorMax = new Vector2(0.8f, 0.1f);
                    statusRT.offsetMin = new Vector2(10f, 8f);
                    statusRT.offsetMax = Vector2.zero;
                    renderViewUI.statusText = statusText;

                    // ---- Resize Handles ----
                    CreateResizeHandle(windowGO, winRT, renderViewUI, JalsaVoViewUI.ResizeDirection.BottomRight, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(22f, 22f), Vector2.zero, true);
                    CreateResizeHandle(windowGO, winRT, renderViewUI, JalsaVoViewUI.ResizeDirection.BottomLeft, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(16f, 16f), Vector2.zero, false);
                    CreateResizeHandle(windowGO, winRT, renderViewUI, JalsaVoViewUI.ResizeDirection.TopRight, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(16f, 16f), Vector2.zero, false);
                    CreateResizeHandle(windowGO, winRT, renderViewUI, JalsaVoViewUI.ResizeDirection.TopLeft, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(16f, 16f), Vector2.zero, false);
                    CreateResizeHandle(windowGO, winRT, renderViewUI, JalsaVoViewUI.ResizeDirection.Right, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(8f, 0f), Vector2.zero, false);
                    CreateResizeHandle(windowGO, winRT, renderViewUI, JalsaVoViewUI.ResizeDirection.Left, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(8f, 0f), Vector2.zero, false);
                    CreateResizeHandle(windowGO, winRT, renderViewUI, JalsaVoViewUI.ResizeDirection.Bottom, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 8f), Vector2.zero, false);
                    CreateResizeHandle(windowGO, winRT, renderViewUI, JalsaVoViewUI.ResizeDirection.Top, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, 8f), Vector2.zero, false);

                    // Callbacks are wired once every button reference has been set.
                    renderViewUI.WireButtons();
                }
            }

            // The UI gets the current rtDW for both a found and a newly built canvas.
            if (renderViewUI != null && rtDW != null)
            {
                renderViewUI.SetTexture(rtDW);
            }

            // Ensure the top-left toggle button is present
            if (renderViewCanvas != null)
            {
                // The toggle button is checked every time, including on reused canvases.
                EnsureTopLeftToggleButton(renderViewCanvas.gameObject);
            }
        }

        /// <summary>
        /// Finds the toggle button by name or creates it, adds any missing component, and reapplies
        /// its layout and state colours, so calling it again leaves the button up to date.
        /// </summary>
        public void EnsureTopLeftToggleButton(GameObject canvasGO)
        {
            if (canvasGO == null) return;

            Transform existingBtnT = canvasGO.transform.Find("TorsavanRealtimeToggleButton");
            GameObject btnGO = existingBtnT != null ? existingBtnT.gameObject : null;

            if (btnGO == null)
            {
                btnGO = new GameObject("TorsavanRealtimeToggleButton");
                btnGO.transform.SetParent(canvasGO.transform, false);
            }

            RectTransform btnRT = btnGO.GetComponent<RectTransform>();
            if (btnRT == null) btnRT = btnGO.AddComponent<RectTransform>();
            btnRT.anchorMin = new Vector2(0f, 1f);
            btnRT.anchorMax = new Vector2(0f, 1f);
            btnRT.pivot = new Vector2(0f, 1f);
            btnRT.sizeDelta = new Vector2(185f, 34f);
            btnRT.anchoredPosition = new Vector2(16f, -16f);

            Image bgImg = btnGO.GetComponent<Image>();
            if (bgImg == null) bgImg = btnGO.AddComponent<Image>();
            // The background and label colours follow isRealtimeActive at the moment of the call;
            // UpdateVisual refreshes them later.
            bgImg.color = isRealtimeActive ? new Color(0.14f, 0.18f, 0.16f, 0.95f) : new Color(0.14f, 0.14f, 0.18f, 0.95f);

            Button btnComp = btnGO.GetComponent<Button>();
            if (btnComp == null) btnComp = btnGO.AddComponent<Button>();
            
            ColorBlock colors = btnComp.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(0.35f, 0.4f, 0.5f, 1f);
            colors.pressedColor = new Color(0.12f, 0.14f, 0.18f, 1f);
            btnComp.colors = colors;

            Font uiFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (uiFont == null) uiFont = Resources.GetBuiltinResource<Font>("Arial.ttf");

            Transform existingTextT = btnGO.transform.Find("Text");
            GameObject textGO = existingTextT != null ? existingTextT.gameObject : null;
            if (textGO == null)
            {
                textGO = new GameObject("Text");
                textGO.transform.SetParent(btnGO.transform, false);
            }

            Text txtComp = textGO.GetComponent<Text>();
            if (txtComp == null) txtComp = textGO.AddComponent<Text>();
            txtComp.font = uiFont;
            txtComp.fontSize = 11;
            txtComp.fontStyle = FontStyle.Bold;
            txtComp.text = isRealtimeActive ? "● TORSAVAN VIEW: ON" : "○ TORSAVAN VIEW: OFF";
            txtComp.color = isRealtimeActive ? new Color(0.35f, 0.95f, 0.55f, 1f) : new Color(0.75f, 0.75f, 0.8f, 0.85f);
            txtComp.alignment = TextAnchor.MiddleCenter;
            txtComp.raycastTarget = false;
            
            RectTransform txtRT = textGO.GetComponent<RectTransform>();
            txtRT.anchorMin = Vector2.zero; txtRT.anchorMax = Vector2.one;
            txtRT.offsetMin = Vector2.zero; txtRT.offsetMax = Vector2.zero;

            TorsavanToggleRealtimeButton toggler = btnGO.GetComponent<TorsavanToggleRealtimeButton>();
            if (toggler == null) toggler = btnGO.AddComponent<TorsavanToggleRealtimeButton>();
            toggler.realtimeRenderer = this;
            toggler.button = btnComp;
            toggler.buttonText = txtComp;
            toggler.buttonImage = bgImg;
            toggler.WireButton();
            toggler.UpdateVisual();

            // The reference kept here lets SetRealtimeActive refresh the button after each toggle.
            toggleRealtimeButton = toggler;
        }

        /// <summary>
        /// Adds one resize handle under the window with the given anchors, pivot, size and
        /// position; isVisibleGrip chooses between a tinted and a clear image.
        /// </summary>
        void CreateResizeHandle(GameObject parent, RectTransform winRT, JalsaVoViewUI ui, JalsaVoViewUI.ResizeDirection dir, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 sizeDelta, Vector2 pos, bool isVisibleGrip)
        {
            GameObject handleGO = new GameObject("ResizeHandle_" + dir.ToString());
            handleGO.transform.SetParent(parent.transform, false);
            RectTransform rt = handleGO.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.pivot = pivot; rt.sizeDelta = sizeDelta; rt.anchoredPosition = pos;

            Image img = handleGO.AddComponent<Image>();
            if (isVisibleGrip)
                img.color = new Color(0.7f, 0.7f, 0.85f, 0.65f);
            else
                img.color = Color.clear;

            TorsavanWindowResizeHandle handleComp = handleGO.AddComponent<TorsavanWindowResizeHandle>();
            handleComp.targetWindow = winRT; handleComp.viewUI = ui; handleComp.direction = dir;
        }

        // ------------------------------------------------------------------
        // Update / LateUpdate
        // ------------------------------------------------------------------
        void Update()
        {
            // cam is looked up again in case this runs before Awake resolved it.
            if (cam == null) cam = GetComponent<Camera>();
            if (cam == null) return;

            // Routing runs every frame, so the camera is disabled again if anything enabled it.
            EnsureCameraRouting();

            if (!isRealtimeActive)
            {
                // JalsaVoRealtime is inactive. No camera logic needed in Update.
                return;
            }

            // Find GaussianSplatRenderer objects in the scene
            gaussianSplatRenderers = FindObjectsByType<GaussianSplatRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

            // Detect render type changes
            _360Rendering = RenderType == RenderingType._360 || RenderType == RenderingType._180;

            // Unified LUT logic for all domains
            if (filmResponseType != FilmResponseType.AlexaARRILogC)
            {
                // _ArriLogC is set to 1 only by LoadLUT, so it is reset every frame while another
                // film response is selected.
                Shader.SetGlobalFloat("_ArriLogC", 0f);
            }

            // useLogo toggles a float on finalPassMat each frame.
            if (useLogo && finalPassMat != null) finalPassMat.SetFloat("_tm234967", 1f);
            else if (finalPassMat != null) finalPassMat.SetFloat("_tm234967", 0f);

            // A new custom LUT reference is picked up here.
            if (filmResponseType == FilmResponseType.CustomLUT && customLUT != previousCustomLUT)
            {
                LoadLUT();
                previousCustomLUT = customLUT;
            }

            if (enumFilmSize != OldEnumFilmSize)
            {
                LoadFilmSize();
            }

            // Auto-focus via center raycast
            if (useAutoFocus)
            {
                // GetDistanceFromCamera returns 100 when the ray hits nothing, so with nothing
                // under the centre the focus drifts toward 100.
                focusDistance = Mathf.Lerp(oldFocalDistance, GetDistanceFromCamera(cam, new Vector2(0.5f, 0.5f)), focusSpeed);
                oldFocalDistance = focusDistance;
            }
            else if (focusTransform != null)
            {
                // Without auto-focus, focus follows the distance to focusTransform with the same
                // smoothing.
                focusDistance = Mathf.Lerp(oldFocalDistance, Vector3.Distance(transform.position, focusTransform.position), focusSpeed);
                oldFocalDistance = focusDistance;
            }

            // Check for scene changes that require reset
            if (CheckSceneChanges())
            {
                // Any detected change restarts the stack, so the image converges on the new state.
                ForceRefresh();
            }

            // Update shader globals
            UpdateShaderGlobals();
        }

        /// <summary>
        /// Renders the samples for this frame, then applies any finished denoise result, then
        /// updates the window's progress and status.
        /// </summary>
        void LateUpdate()
        {
            if (cam == null) return;

            if (!isRealtimeActive)
            {
                // JalsaVoRealtime is inactive. Leave the main Game View camera untouched.
                return;
            }

            // Main progressive render loop
            PerformProgressiveRendering();

            // Consume background denoiser result if ready
            CheckPendingDenoisedResult();

            // Update Canvas UI State
            if (renderViewUI != null)
            {
                // The UI gets the sample count, target, balance and denoise flags each frame.
                renderViewUI.UpdateProgress(currentOptimizedSteps, finalSteps, previewBallance, active, m_isDenoising, m_isDenoised);
            }
        }

        /// <summary>
        /// Returns true when anything that changes the image differs from the cached copy, and
        /// updates the copies as it goes, so a second call in the same frame returns false.
        /// </summary>
        bool CheckSceneChanges()
        {
            bool changed = false;

            // Check camera transform
            if (transform.position != lastCamPos || transform.rotation != lastCamRot)
            {
                lastCamPos = transform.position;
                lastCamRot = transform.rotation;
                changed = true;
            }

            // FOV: only detect and track — do NOT write to cam.fieldOfView here.
            if (!Mathf.Approximately(cam.fieldOfView, lastCamFov))
            {
                lastCamFov = cam.fieldOfView;
                changed = true;
            }

            // Check DOF settings change
            if (!Mathf.Approximately(focusDistance, lastFocusDistance) ||
                !Mathf.Approximately(fStop, lastFStop) ||
                !Mathf.Approximately(anamorphicRatio, lastAnamorphic) ||
                !Mathf.Approximately(tiltShift, lastTiltShift) ||
                (int)bokehBlades != lastBokehBlades ||
                !Mathf.Approximately(bladeCurvature, lastBladeCurvature) ||
                !Mathf.Approximately(bokehFill, lastBokehFill) ||
                !Mathf.Approximately(vignette, lastVignette) ||
                !Mathf.Approximately(filmSize, lastFilmSize) ||
                !Mathf.Approximately(antiAliasing, lastAntiAliasing) ||
                !Mathf.Approximately(superSample, lastSuperSample) ||
                !Mathf.Approximately(streakIntensity, lastStreakIntensity) ||
                !Mathf.Approximately(streakThreshold, lastStreakThreshold) ||
                !Mathf.Approximately(streakAngle, lastStreakAngle) ||
                streakSidesD != lastStreakSides ||
                !Mathf.Approximately(streakSoftness, lastStreakSoftness) ||
                sampleReconstruction != lastSampleReconstruction ||
                RenderType != lastRenderType ||
                !Mathf.Approximately(IPD, lastIPD) ||
                !Mathf.Approximately(viewTextureSuperSample, lastViewTextureSuperSample))
            {
                // Compares against the tracking fields, so it runs before they are updated.
                RebuildRenderTextures();
                lastFocusDistance = focusDistance;
                lastFStop = fStop;
                lastAnamorphic = anamorphicRatio;
                lastTiltShift = tiltShift;
                lastBokehBlades = (int)bokehBlades;
                lastBladeCurvature = bladeCurvature;
                lastBokehFill = bokehFill;
                lastVignette = vignette;
                lastFilmSize = filmSize;
                lastAntiAliasing = antiAliasing;
                lastSuperSample = superSample;
                lastStreakIntensity = streakIntensity;
                lastStreakThreshold = streakThreshold;
                lastStreakAngle = streakAngle;
                lastStreakSides = streakSidesD;
                lastStreakSoftness = streakSoftness;
                lastSampleReconstruction = sampleReconstruction;
                lastRenderType = RenderType;
                lastIPD = IPD;
                lastViewTextureSuperSample = viewTextureSuperSample;
                changed = true;
            }

            // Check focus transform
            if (focusTransform != null && focusTransform.position != lastFocusTargetPos)
            {
                lastFocusTargetPos = focusTransform.position;
                changed = true;
            }

            // Check resolution change (once per frame, not per field)
            if (new Vector2Int(Screen.width, Screen.height) != lastResolution)
            {
                RebuildRenderTextures();
                changed = true;
            }

            // Check lights against the cached state
            Light[] lights = FindObjectsByType<Light>(FindObjectsSortMode.None);
            if (lights.Length != lastLightCount)
            {
                lastLightCount = lights.Length;
                RebuildLightCache(lights);
                changed = true;
            }
            else
            {
                for (int i = 0; i < lights.Length; i++)
                {
                    // Fewer cached entries than lights counts as a change.
                    if (i >= lastLightStates.Count) { changed = true; break; }
                    Light l = lights[i];
                    TrackedLightState ls = lastLightStates[i];

                    // The soft-light component is looked up for each light every frame.
                    var sl = l.GetComponent<TorsavanSoftLight>();
                    bool currentHasSoftLight = sl != null;

                    // Only access transforms after the cheap count check passes.
                    if (l.transform.position != ls.pos || l.transform.rotation != ls.rot ||
                        l.color != ls.color ||
                        !Mathf.Approximately(l.intensity, ls.intensity) ||
                        !Mathf.Approximately(l.range, ls.range) ||
                        !Mathf.Approximately(l.spotAngle, ls.spotAngle) ||
                        l.type != ls.type || l.enabled != ls.enabled ||
                        currentHasSoftLight != ls.hasSoftLight ||
                        (currentHasSoftLight && (
                            sl.lightSize != ls.softLightSize ||
                            !Mathf.Approximately(sl.focusDistance, ls.softLightFocusDistance) ||
                            sl.AddLightMesh != ls.softLightAddMesh ||
                            !Mathf.Approximately(sl.torsavanShadowBias, ls.softLightTorsavanShadowBias) ||
                            !Mathf.Approximately(sl.torsavanNormalBias, ls.softLightTorsavanNormalBias)
                        )))
                    {
                        // On the first difference the whole snapshot is retaken, and the loop
                        // stops.
                        RebuildLightCache(lights);  // re-snapshot including new light
                        changed = true;
                        break;
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Takes a snapshot of every light's transform, colour, range, angle, type, enabled state
        /// and soft-light settings; soft-light fields are zero or false when there is none.
        /// </summary>
        void RebuildLightCache(Light[] lights)
        {
            lastLightStates.Clear();
            for (int i = 0; i < lights.Length; i++)
            {
                Light l = lights[i];
                var sl = l.GetComponent<TorsavanSoftLight>();
                lastLightStates.Add(new TrackedLightState
                {
                    pos     = l.transform.position,
                    rot     = l.transform.rotation,
                    color   = l.color,
                    intensity = l.intensity,
                    range   = l.range,
                    spotAngle = l.spotAngle,
                    type    = l.type,
                    enabled = l.enabled,
                    hasSoftLight = sl != null,
                    softLightSize = sl != null ? sl.lightSize : Vector2.zero,
                    softLightFocusDistance = sl != null ? sl.focusDistance : 0f,
                    softLightAddMesh = sl != null && sl.AddLightMesh,
                    softLightTorsavanShadowBias = sl != null ? sl.torsavanShadowBias : 0f,
                    softLightTorsavanNormalBias = sl != null ? sl.torsavanNormalBias : 0f
                });
            }
        }

        /// <summary>
        /// Pushes grading, focus and lens settings to finalPassMat, multipassMat and shader globals
        /// each frame, and computes irisRadius. It does nothing until both materials are loaded.
        /// </summary>
        void UpdateShaderGlobals()
        {
            if (finalPassMat == null || multipassMat == null) return;

            if (focusAssist) finalPassMat.SetFloat("_TorsavanDepthTestEdges", 1f);
            else finalPassMat.SetFloat("_TorsavanDepthTestEdges", 0f);

            if (zebras) finalPassMat.SetFloat("_zebras", 0f);
            else finalPassMat.SetFloat("_zebras", 1f);

            finalPassMat.SetFloat("_Temp", whiteBallance);
            finalPassMat.SetFloat("_CTint", filmTint);
            multipassMat.SetFloat("_saturation", saturation);

            Shader.SetGlobalFloat("_TorsavanFocusDistance", focusDistance);
            Shader.SetGlobalFloat("_TorsavanDenoiserNoise", denoiserNoise);
            Shader.SetGlobalFloat("_TorsavanReconstructionChromaticAbberration", reconstructionChromaticAbberration);

            if (focusTest) Shader.SetGlobalFloat("_TorsavanFocusTest", 1f);
            else Shader.SetGlobalFloat("_TorsavanFocusTest", 0f);

            // The vertical FOV is turned into a horizontal FOV: 60° at 16:9 gives 2·atan(tan 30° ×
            // 1.778) ≈ 91.5°.
            float fovRad = cam.fieldOfView * Mathf.Deg2Rad;
            float horizontalFOV = 2f * Mathf.Atan(Mathf.Tan(fovRad / 2f) * cam.aspect) * Mathf.Rad2Deg;
            float thetaRad = horizontalFOV * Mathf.Deg2Rad;
            // With filmSize 35 and a 91.5° horizontal FOV, visibleWidth = 35 / (2 × tan 45.75°) ≈
            // 17.05.
            float visibleWidth = filmSize / (2f * Mathf.Tan(thetaRad / 2f));

            Shader.SetGlobalFloat("_filmResponseValue", filmResponseInfluence);
            Shader.SetGlobalFloat("_TorsavanExposure", exposure);
            Shader.SetGlobalFloat("_TorsavanGamma", gamma);

            // A missing transfer style falls back to fixed neutral-looking defaults.
            if (filmTransferStyle != null)
            {
                finalPassMat.SetFloat("_saturation1", filmTransferStyle.saturation);
                finalPassMat.SetFloat("_Size2", filmTransferStyle.filmScattering);
                finalPassMat.SetFloat("_noiseScale", filmTransferStyle.grainScale);
                finalPassMat.SetVector("_ContrVec", new Vector4(filmTransferStyle.RContrast, filmTransferStyle.GContrast, filmTransferStyle.BContrast, 0));
                finalPassMat.SetVector("_CMidPointVec", new Vector4(filmTransferStyle.RMidpoint, filmTransferStyle.GMidpoint, filmTransferStyle.BMidpoint, 0));
                finalPassMat.SetFloat("_Size", filmTransferStyle.filmScattering);
                finalPassMat.SetInt("_Directions", filmTransferStyle.directions);
                finalPassMat.SetFloat("_HalationSize", filmTransferStyle.halationSize);
                finalPassMat.SetFloat("_NoiseAmount", filmTransferStyle.NoiseAmount);
                finalPassMat.SetVector("_NoiseResponse", filmTransferStyle.noiseResponse);
            }
            else
            {
                finalPassMat.SetFloat("_saturation1", 1f);
                finalPassMat.SetFloat("_Size2", 0);
                finalPassMat.SetFloat("_noiseScale", 0.8f);
                finalPassMat.SetVector("_ContrVec", new Vector4(1f, 1f, 1f, 0));
                finalPassMat.SetVector("_CMidPointVec", new Vector4(0.5f, 0.5f, 0.5f, 0));
                finalPassMat.SetFloat("_Size", 1f);
                finalPassMat.SetInt("_Directions", 1);
                finalPassMat.SetFloat("_HalationSize", 0);
                finalPassMat.SetFloat("_NoiseAmount", 0f);
                finalPassMat.SetVector("_NoiseResponse", Vector4.zero);
            }

            // Continuing the example, fStop 1.4 gives irisRadius = 17.05 / 2800 ≈ 0.0061, the
            // scale of each sample's camera shift.
            irisRadius = visibleWidth / (fStop * 2f * 1000f);

            if (distortionMap != null)
            {
                Shader.SetGlobalFloat("_UseDistortionMapping", 1f);
                Shader.SetGlobalTexture("_distortionMap", distortionMap);
            }
            else
            {
                Shader.SetGlobalFloat("_UseDistortionMapping", 0f);
            }

            finalPassMat.SetFloat("_Sharpen", sharpen);
            finalPassMat.SetFloat("_SharpenRadius", sharpenRadius);
            finalPassMat.SetFloat("_SharpenThreshold", sharpenThreshold);
            finalPassMat.SetFloat("_NoiseD_A_Amount", noise);

            // The shader receives 1 - letterbox.
            Shader.SetGlobalFloat("_letterboxing", 1f - letterbox);
            Shader.SetGlobalFloat("_TorsavanVignette", vignette);
        }

        // ------------------------------------------------------------------
        // Progressive render loop
        // ------------------------------------------------------------------

        public void PerformProgressiveRendering()
        {
            // Validate RTs
            if (CameraBufferRT == null || accumulationRT == null ||
                rtDW == null || rt3 == null || rtEffect == null)
            {
                // Missing buffers force a full rebuild before any sample is rendered.
                RebuildRenderTextures(true);
            }

            // Calculate batch
            var (batchSize_calc, batchGroups_calc, repeatsPerGroup) = BatchCalculator.CalculateBatch(previewPasses, previewBallance);
            // The calculator's values are floored at 1 so at least one sample is rendered per
            // frame.
            batchGroups = Mathf.Max(1, batchGroups_calc);
            batchSize = Mathf.Max(1, batchSize_calc);
            finalSteps = previewPasses;

            // Generate golden angle points
            GenerateGoldenAnglePoints();

            // Store soft light original state on first frame of this accumulation
            var softLights = FindObjectsByType<TorsavanSoftLight>(FindObjectsSortMode.None);
            // At the first sample of a stack the soft lights store their current transform, which
            // is the pose that jitter starts from and restoring returns to.
            if (currentOptimizedSteps == 0)
            {
                foreach (var sl in softLights)
                {
                    if (sl != null) sl.UpdateTransformData();
                }
            }

            // The camera pose is saved before any jitter so every path can put it back.
            Vector3 originalPos = transform.position;
            Quaternion originalRot = transform.rotation;

            Shader.SetGlobalFloat("_renderSteps", finalSteps);
            Shader.SetGlobalTexture("_AperturePass", accumulationRT);
            finalPassMat.SetTexture("_accumulationRT", accumulationRT);

            // Samples are added only while the stack is active and not yet complete.
            if (active && currentOptimizedSteps < finalSteps)
            {
                for (int groupIndex = 0; groupIndex < batchGroups; groupIndex++)
                {
                    // Each group adds one sample and advances the count, so this stops the frame
                    // early once the stack is full.
                    if (currentOptimizedSteps >= finalSteps) break;

                    int totalSteps = Mathf.Max(1, finalSteps * batchGroups);
                    float stepRatio = (float)(currentOptimizedSteps * batchGroups + groupIndex) / totalSteps;
                    float shutterDivider = shutterAngle / 360f;
                    float time = Mathf.Lerp(0.5f - shutterDivider / 2f, 0.5f + shutterDivider / 2f, stepRatio);

                    Shader.SetGlobalFloat("_finalStep", 0);

                    // The random angle is used only by the random-disc branch.
                    float theta = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                    float radius, offsetX, offsetY, normalizedOffsetX, normalizedOffsetY;

                    if (useGoldenCircleDistribution)
                    {
                        // The aperture point is chosen by sample number, so each sample in a stack
                        // uses a different golden point.
                        Vector3 safeGP = GetSafeGoldenPoint(currentOptimizedSteps);
                        // With point (0.3, 0.4), its unit projection (0.6, 0.8) and bokehFill 0.8,
                        // the result is (0.36, 0.48).
                        Vector3 gp3 = Vector3.Lerp(
                            Vector3.Normalize(safeGP),
                            safeGP,
                            bokehFill
                        );

                        // The offset is scaled to the aperture size, tiltShift stretches only y,
                        // and the unscaled direction is published as _TorsavanAngle for the streak
                        // pass.
                        offsetX = irisRadius * gp3.x;
                        offsetY = irisRadius * gp3.y * tiltShift;

                        normalizedOffsetX = gp3.x;
                        normalizedOffsetY = gp3.y;
                        

                        Shader.SetGlobalVector("_TorsavanAngle", new Vector4(normalizedOffsetX, normalizedOffsetY, 0f, 0f));
                    }
                    else
                    {
                        // sqrt(random) spreads samples evenly over the disc's area; raising it to
                        // bokehFill and applying the blade factor shapes the aperture like the
                        // golden path does.
                        radius = irisRadius * Mathf.Clamp01(Mathf.Pow(Mathf.Sqrt(UnityEngine.Random.Range(0f, 1f)), bokehFill)) * Mathf.Lerp(1f, bladeCurvature, Mathf.Abs(Mathf.Sin(theta * (bokehBlades / 2f))));
                        float theta2 = Mathf.Sqrt(UnityEngine.Random.Range(0f, 1f));

                        offsetX = Mathf.Cos(theta) * radius;
                        offsetY = Mathf.Sin(theta) * radius * tiltShift;

                        normalizedOffsetX = Mathf.Cos(theta) * theta2;
                        normalizedOffsetY = Mathf.Sin(theta) * theta2;
                        Shader.SetGlobalVector("_TorsavanAngle", new Vector4(normalizedOffsetX, normalizedOffsetY, 0f, 0f));
                    }

                    Shader.SetGlobalFloat("_NoiseMove", UnityEngine.Random.Range(0f, 1f));
                    // The fraction of the stack completed before this sample; step 5 of 20 sends
                    // 0.25.
                    Shader.SetGlobalFloat("_torsavanInterpolator", ((float)currentOptimizedSteps + 0) / ((float)finalSteps * 1));
                    Shader.SetGlobalFloat("_TorsavanAperture", fStop);

                    // Trigger events
                    if (triggerEvent != null)
                    {
                        // Each trigger event fires once per sample, before the lights are jittered
                        // and the sample is rendered.
                        for (int i = 0; i < triggerEvent.Count; i++)
                        {
                            triggerEvent[i]?.Invoke();
                        }
                    }

                    // Every soft light is reset to its stored pose before being offset, so the
                    // jitter does not add up across samples.
                    foreach (var sl in softLights)
                    {
                        if (sl == null || sl.lightL == null) continue;

                        if (sl.lightL.type == LightType.Directional)
                        {
                            sl.transform.localRotation = sl.lightRot;
                            // Transform.Rotate takes Euler degrees: lightSize (2, 2) with point
                            // (0.5, -0.3) turns the light 0.5° and -0.3° about its x and y axes.
                            Vector3 gp = GetSafeGoldenPoint(currentOptimizedSteps);
                            sl.transform.Rotate(new Vector3(gp.x * sl.lightSize.x / 2f, gp.y * sl.lightSize.y / 2f));
                            sl.lightL.shadowBias = sl.torsavanShadowBias;
                            sl.lightL.shadowNormalBias = sl.torsavanNormalBias;
                        }
                        else if (sl.lightL.type == LightType.Spot)
                        {
                            // A spot light is shifted across its area in local space, then
                            // re-aimed at lookAtVec so its beam keeps pointing at the same spot.
                            sl.transform.localRotation = sl.lightRot;
                            sl.transform.localPosition = sl.lightPos;
                            Vector3 gp = GetSafeGoldenPoint(currentOptimizedSteps);
                            Vector3 jitter = new Vector3(gp.x * (sl.lightSize.x / 2f), gp.y * (sl.lightSize.y / 2f), 0);
                            sl.transform.Translate(jitter, Space.Self);

                            Quaternion baseRot = (sl.transform.parent != null)
                                ? sl.transform.parent.rotation * sl.lightRot
                                : sl.lightRot;

                            // A target at the light's own position has no direction to look along,
                            // so the stored rotation is used instead.
                            if ((sl.lookAtVec - sl.transform.position).sqrMagnitude > 0.0001f)
                                sl.transform.LookAt(sl.lookAtVec, baseRot * Vector3.up);
                            else
                                sl.transform.rotation = baseRot;

                            if (sl.lightTexture != null)
                            {
                                Color lightTexColor = sl.lightColor;
                                // Reading a pixel throws when the texture is not readable on the
                                // CPU; the light then keeps its stored colour.
                                try
                                {
                                    Vector3 gp2 = GetSafeGoldenPoint(currentOptimizedSteps);
                                    // The aperture point is mapped from [-1, 1] to texture
                                    // coordinates in [0, 1].
                                    lightTexColor = sl.lightTexture.GetPixelBilinear(gp2.x * 0.5f + 0.5f, gp2.y * 0.5f + 0.5f, sl.mipLevel);
                                }
                                catch (Exception) { }
                                sl.lightL.color = lightTexColor;
                            }
                            else if (sl.useSpectralGradient && sl.spectralGradient != null)
                            {
                                Vector3 gp2 = GetSafeGoldenPoint(currentOptimizedSteps);
                                // The gradient is sampled by the point's distance from the centre,
                                // clamped to 1.
                                float dist = Mathf.Clamp01(new Vector2(gp2.x, gp2.y).magnitude);
                                sl.lightL.color = sl.lightColor * sl.spectralGradient.Evaluate(dist);
                            }
                            sl.lightL.shadowBias = sl.torsavanShadowBias;
                            sl.lightL.shadowNormalBias = sl.torsavanNormalBias;
                        }
                        else if (sl.lightL.type == LightType.Point)
                        {
                            // A point light is moved from its stored position across a sphere-like
                            // area whose radius is half of lightSize.x.
                            sl.transform.localPosition = sl.lightPos;
                            float lightRadius = sl.lightSize.x / 2f;
                            Vector3 gp = GetSafeGoldenPoint(currentOptimizedSteps) * lightRadius;
                            sl.transform.Translate(gp, Space.Self);

                            if (sl.lightTexture != null)
                            {
                                Color lightTexColor = sl.lightColor;
                                try
                                {
                                    Vector3 gp2 = GetSafeGoldenPoint(currentOptimizedSteps);
                                    lightTexColor = sl.lightTexture.GetPixelBilinear(gp2.x * 0.5f + 0.5f, gp2.y * 0.5f + 0.5f, sl.mipLevel);
                                }
                                catch (Exception) { }
                                sl.lightL.color = lightTexColor;
                            }
                            else if (sl.useSpectralGradient && sl.spectralGradient != null)
                            {
                                Vector3 gp2 = GetSafeGoldenPoint(currentOptimizedSteps);
                                float dist = Mathf.Clamp01(new Vector2(gp2.x, gp2.y).magnitude);
                                sl.lightL.color = sl.lightColor * sl.spectralGradient.Evaluate(dist);
                            }
                            sl.lightL.shadowBias = sl.torsavanShadowBias;
                            sl.lightL.shadowNormalBias = sl.torsavanNormalBias;
                        }

                        if (sl.AddLightMesh)
                        {
                            sl.UpdateShaderProperties();
                        }
                    }

                    // Non-spatial types render one camera or two eyes; the 360 and 180 branch runs
                    // only when _360Compositor loaded.
                    if (!_360Rendering)
                    {
                        // Classic 2D or stereo side-by-side
                        bool singleEyeVR = Mathf.Abs(IPD) > 0.0001f && RenderType == RenderingType.Image;

                        if (singleEyeVR)
                        {
                            // Both eyes converge on one focal point computed from the saved pose,
                            // so the eyes agree on the focus plane.
                            Vector3 focalPointGlobal = originalPos + (originalRot * new Vector3(0, 0, focusDistance));

                            for (int eye = 0; eye < 2; eye++)
                            {
                                float eyeOffset = (eye == 0) ? (-IPD / 2f) : (IPD / 2f);

                                // A temporary camera is built for each eye on each sample and
                                // destroyed after compositing.
                                GameObject tempGO = new GameObject("Torsavan_Realtime_StereoCam");
                                Camera tempCam = tempGO.AddComponent<Camera>();
                                CopyCameraParameters(cam, tempCam);

                                Vector3 eyePosGlobal = originalPos + (originalRot * new Vector3(eyeOffset, 0, 0));
                                tempCam.transform.position = eyePosGlobal;

                                if (!float.IsNaN(eyePosGlobal.x))
                                {
                                    // The eye camera receives the same anamorphic aperture shift
                                    // as the monoscopic camera.
                                    tempCam.transform.Translate(Vector3.Scale(new Vector3(offsetX, offsetY, 0),
                                        new Vector3(anamorphicRatio, 2f - anamorphicRatio, 1f)), Space.Self);
                                    Vector3 dofAngle = Vector3.Scale(new Vector3(offsetX, offsetY, 0),
                                        new Vector3(anamorphicRatio, 2f - anamorphicRatio, 1f));
                                    Shader.SetGlobalVector("_TorsavanAngleDOF", new Vector4(dofAngle.x, dofAngle.y, 0, 0));
                                }

                                Quaternion converge = Quaternion.LookRotation(focalPointGlobal - tempCam.transform.position, originalRot * Vector3.up);
                                tempCam.transform.rotation = converge;

                                tempCam.targetTexture = CameraBufferRT;
                                // At 1920×1080 with superSample and viewTextureSuperSample at 1,
                                // frameAspect is 1.778 and each eye's buffer is 960×1080, so
                                // viewAspect is 0.889.
                                float frameAspect = accumulationRT != null
                                    ? (float)accumulationRT.width / accumulationRT.height
                                    : (float)Screen.width / Screen.height;
                                float viewAspect = CameraBufferRT != null && CameraBufferRT.height > 0
                                    ? (float)CameraBufferRT.width / CameraBufferRT.height
                                    : frameAspect * 0.5f;
                                // With FOV 60°, fullVFov becomes half the horizontal FOV, 91.5° ×
                                // 0.5 = 45.75°, which each eye covers.
                                float fullVFov = 2f * Mathf.Atan(Mathf.Tan(cam.fieldOfView * Mathf.Deg2Rad * 0.5f) * frameAspect) * Mathf.Rad2Deg * 0.5f;
                                // The eye's vertical FOV fits that width into its buffer:
                                // 2·atan(tan 22.875° / 0.889) ≈ 50.8°.
                                float eyeVFov = 2f * Mathf.Atan(Mathf.Tan(fullVFov * Mathf.Deg2Rad * 0.5f) / viewAspect) * Mathf.Rad2Deg;
                                tempCam.fieldOfView = eyeVFov;
                                tempCam.aspect = viewAspect;
                                // The projection is set by hand, and the call below passes
                                // customProjection = true so the jitter is added on top of it
                                // rather than after a reset.
                                tempCam.projectionMatrix = Matrix4x4.Perspective(eyeVFov, viewAspect, tempCam.nearClipPlane, tempCam.farClipPlane);

                                AdjustProjectionMatrix(currentOptimizedSteps, tempCam, true);
                                RenderCamera(tempCam);
                                tempCam.ResetProjectionMatrix();
                                // ready is set after the first rendered sample in any path.
                                ready = true;

                                if (effectMat != null)
                                {
                                    effectMat.SetFloat("_torsavanInterpolator", Shader.GetGlobalFloat("_torsavanInterpolator"));
                                }
                                Shader.SetGlobalFloat("_currentStep", currentOptimizedSteps + 1);

                                // Reconstruction first writes depth into rtDepth and publishes it
                                // globally, then reconstructs into rtEffect.
                                if (sampleReconstruction)
                                {
                                    if (HDRPDepthPassMat != null && rtDepth != null)
                                    {
                                        Graphics.Blit(CameraBufferRT, rtDepth, HDRPDepthPassMat);
                                        Shader.SetGlobalTexture("_TorsavanDepthBuffer", rtDepth);
                                    }
                                    ReconstructSubFrame(CameraBufferRT, rtEffect);
                                }
                                else
                                {
                                    Graphics.Blit(CameraBufferRT, rtEffect);
                                }

                                // Streaks are drawn from rtEffect into CameraBufferRT, then the
                                // effect pass writes the result back into rtEffect.
                                if (streakIntensity != 0)
                                {
                                    RenderStreaks(rtEffect, CameraBufferRT);
                                    Graphics.Blit(CameraBufferRT, rtEffect, effectMat);
                                }

                                // The compositor scales each eye by (2, 1) with a pivot of 0 or 1
                                // in x, placing the left and right eyes in the two halves of the
                                // stack.
                                if (imageCompositorMat != null)
                                {
                                    imageCompositorMat.SetFloat("_currentStep", currentOptimizedSteps + 1);
                                    imageCompositorMat.SetFloat("_TorsavanDenoiserNoise", denoiserNoise);
                                    imageCompositorMat.SetVector("_scale", new Vector4(2.0f, 1.0f, 0f, 0f));
                                    imageCompositorMat.SetVector("_pivot", new Vector4(eye == 0 ? 0f : 1.0f, 0.5f, 0f, 0f));
                                    Graphics.Blit(rtEffect, accumulationRT, imageCompositorMat);
                                }
                                else
                                {
                                    Graphics.Blit(rtEffect, accumulationRT, multipassMat);
                                }

                                UnityEngine.Object.DestroyImmediate(tempGO);
                            }

                            // The main camera is restored after both eyes, since the eye cameras
                            // never moved it.
                            transform.SetPositionAndRotation(originalPos, originalRot);
                            cam.ResetWorldToCameraMatrix();
                            cam.ResetProjectionMatrix();
                        }
                        else
                        {
                            // The focal point is taken before the shift, so after the shift the
                            // camera re-aims at the same point. Points at focusDistance then land
                            // on the same pixel in every sample while nearer and farther points
                            // spread out, which gives the depth of field.
                            Vector3 focalPointWorld = transform.TransformPoint(new Vector3(0, 0, focusDistance));
                            if (!float.IsNaN(transform.position.x))
                            {
                                transform.Translate(Vector3.Scale(new Vector3(offsetX, offsetY, 0),
                                    new Vector3(anamorphicRatio, 2f - anamorphicRatio, 1f)), Space.Self);
                                Vector3 dofAngle = Vector3.Scale(new Vector3(offsetX, offsetY, 0),
                                    new Vector3(anamorphicRatio, 2f - anamorphicRatio, 1f));
                                Shader.SetGlobalVector("_TorsavanAngleDOF", new Vector4(dofAngle.x, dofAngle.y, 0, 0));
                            }

                            Quaternion convergeRot = Quaternion.LookRotation(focalPointWorld - transform.position, transform.up);
                            transform.rotation = convergeRot;

                            // The camera renders into the buffer directly; routing keeps it
                            // disabled so it does not also draw to the display.
                            cam.targetTexture = CameraBufferRT;
                            AdjustProjectionMatrix(currentOptimizedSteps, cam, false);
                            RenderCamera(cam);
                            cam.ResetProjectionMatrix();
                            ready = true;

                            if (effectMat != null)
                            {
                                effectMat.SetFloat("_torsavanInterpolator", Shader.GetGlobalFloat("_torsavanInterpolator"));
                            }
                            Shader.SetGlobalFloat("_currentStep", currentOptimizedSteps + 1);

                            if (sampleReconstruction)
                            {
                                if (HDRPDepthPassMat != null && rtDepth != null)
                                {
                                    Graphics.Blit(CameraBufferRT, rtDepth, HDRPDepthPassMat);
                                    Shader.SetGlobalTexture("_TorsavanDepthBuffer", rtDepth);
                                }
                                ReconstructSubFrame(CameraBufferRT, rtEffect);
                            }
                            else
                            {
                                Graphics.Blit(CameraBufferRT, rtEffect);
                            }

                            if (streakIntensity != 0)
                            {
                                RenderStreaks(rtEffect, CameraBufferRT);
                                Graphics.Blit(CameraBufferRT, rtEffect, effectMat);
                            }

                            // The finished sample is blended into the stack through multipassMat.
                            Graphics.Blit(rtEffect, accumulationRT, multipassMat);
                        }
                    }
                    else if (_360Compositor != null)
                    {
                        // 360 / 180 stereoscopic rendering cube-map tiling
                        float originalFOV = cam.fieldOfView;
                        // Square 100° views are wider than the 90° a cube face spans, so
                        // neighbouring faces overlap.
                        cam.fieldOfView = 100f;
                        cam.aspect = 1;

                        if (Front)
                        {
                            // In stereo the front view uses a pivot of (0.5, 1) in the compositor.
                            if (IPD != 0) _360Compositor.SetVector("_pivot", new Vector4(0.5f, 1f, 0f, 0f));
                            cam.targetTexture = CameraBufferRT;
                            OffsetApertureAndRefocus(transform, offsetX, offsetY);
                            transform.Translate(new Vector3(IPD / 2, 0, 0));
                            AdjustProjectionMatrix(currentOptimizedSteps, cam, false);
                            RenderCamera(cam);
                            cam.ResetProjectionMatrix();
                            ready = true;

                            if (effectMat != null)
                            {
                                effectMat.SetFloat("_torsavanInterpolator", Shader.GetGlobalFloat("_torsavanInterpolator"));
                            }
                            Shader.SetGlobalFloat("_currentStep", currentOptimizedSteps + 1);
                            // The front view always goes through effectMat; streaks are then drawn
                            // from CameraBufferRT into rtEffect.
                            Graphics.Blit(CameraBufferRT, rtEffect, effectMat);

                            if (streakIntensity != 0) RenderStreaks(CameraBufferRT, rtEffect);

                            _360Compositor.SetFloat("_FOV", cam.fieldOfView);
                            _360Compositor.SetFloat("_Aspect", 1f);
                            _360Compositor.SetFloat("_currentStep", currentOptimizedSteps + 1);
                            _360Compositor.SetFloat("_TorsavanDenoiserNoise", denoiserNoise);
                            _360Compositor.SetVector("_UVScaleOffset", new Vector4(.5f, .5f, .5f, .5f));
                            // The front view uses the identity rotation for the compositor's
                            // lookup.
                            Quaternion camQuaternion = Quaternion.Euler(0, 0, 0);
                            _360Compositor.SetVector("_CamQuat", new Vector4(camQuaternion.x, camQuaternion.y, camQuaternion.z, camQuaternion.w));
                            _360Compositor.SetFloat("_FadeAngle", 10f);
                            Graphics.Blit(rtEffect, accumulationRT, _360Compositor);
                        }

                        // The main camera is restored before the face cameras copy its pose, so
                        // every face starts from the unjittered position.
                        transform.SetPositionAndRotation(originalPos, originalRot);
                        cam.ResetWorldToCameraMatrix();
                        cam.ResetProjectionMatrix();

                        _360Compositor.SetVector("_pivot", new Vector4(0.5f, 1f, 0f, 0f));

                        // Cube face views
                        Vector3[] faceRotations = {
                            new Vector3(0f, 90f, 0f), new Vector3(0f, 180f, 0f), new Vector3(0f, 270f, 0f),
                            new Vector3(90f, 0f, 0f), new Vector3(-90f, 0f, 0f)
                        };
                        // Each entry turns the composite back by the matching face rotation around
                        // the same axis, or by the opposite pitch for the up and down faces.
                        Vector3[] quatRotations = {
                            new Vector3(0f, -90f, 0f), new Vector3(0f, -180f, 0f), new Vector3(0f, -270f, 0f),
                            new Vector3(270f, 0f, 0f), new Vector3(90f, 0f, 0f)
                        };
                        Vector3[] ipdTranslations = {
                            new Vector3(IPD/2, 0, 0), new Vector3(IPD/2, 0, 0), new Vector3(IPD/2, 0, 0),
                            new Vector3(IPD/2, 0, 0), new Vector3(IPD/2, 0, 0)
                        };

                        // 180 mode halves the compositor's x scale and gives the side faces
                        // forward and backward IPD offsets.
                        if (RenderType == RenderingType._180)
                        {
                            if (IPD != 0) _360Compositor.SetVector("_scale", new Vector4(.5f, 2f, 0, 0));
                            else _360Compositor.SetVector("_scale", new Vector4(.5f, 1f, 0, 0));
                            ipdTranslations = new Vector3[] {
                                new Vector3(0, 0, IPD/2), new Vector3(IPD/2, 0, 0), new Vector3(0, 0, -IPD/2),
                                new Vector3(IPD/2, 0, 0), new Vector3(IPD/2, 0, 0)
                            };
                        }
                        else
                        {
                            if (IPD != 0) _360Compositor.SetVector("_scale", new Vector4(1f, 2f, 0, 0));
                            else _360Compositor.SetVector("_scale", new Vector4(1f, 1f, 0, 0));
                        }

                        // Each face renders only when its flag is set, using the index mapping
                        // given with the Front to Bottom fields.
                        for (int i = 0; i < faceRotations.Length; i++)
                        {
                            bool shouldRender = false;
                            if (i == 0 && Right) shouldRender = true;
                            else if (i == 1 && Back) shouldRender = true;
                            else if (i == 2 && Left) shouldRender = true;
                            else if (i == 3 && Bottom) shouldRender = true;
                            else if (i == 4 && Up) shouldRender = true;

                            if (shouldRender)
                            {
                                GameObject faceGO = new GameObject("TempCamera_360");
                                Camera faceCam = faceGO.AddComponent<Camera>();
                                CopyCameraParameters(cam, faceCam);
                                // Face cameras copy the main camera's settings, then force a
                                // square aspect to match the 100° view.
                                faceCam.aspect = 1f;
                                faceCam.transform.position = transform.position;
                                faceCam.transform.rotation = transform.rotation;
                                faceCam.transform.Rotate(faceRotations[i]);

                                Quaternion faceQuat = Quaternion.Euler(quatRotations[i].x, quatRotations[i].y, quatRotations[i].z);
                                _360Compositor.SetVector("_CamQuat", new Vector4(faceQuat.x, faceQuat.y, faceQuat.z, faceQuat.w));

                                // Each face gets the aperture shift and refocus on its own axis,
                                // then its IPD offset.
                                OffsetApertureAndRefocus(faceCam.transform, offsetX, offsetY);
                                faceCam.transform.Translate(ipdTranslations[i]);

                                faceCam.targetTexture = CameraBufferRT;
                                AdjustProjectionMatrix(currentOptimizedSteps, faceCam, false);
                                RenderCamera(faceCam);
                                Graphics.Blit(CameraBufferRT, rtEffect, effectMat);

                                _360Compositor.SetFloat("_FOV", cam.fieldOfView);
                                _360Compositor.SetFloat("_Aspect", 1f);
                                _360Compositor.SetFloat("_currentStep", currentOptimizedSteps + 1);
                                _360Compositor.SetFloat("_TorsavanDenoiserNoise", denoiserNoise);
                                _360Compositor.SetVector("_UVScaleOffset", new Vector4(.5f, .5f, .5f, .5f));
                                _360Compositor.SetFloat("_FadeAngle", 10f);
                                Graphics.Blit(rtEffect, accumulationRT, _360Compositor);

                                // The temporary face camera is destroyed after it has been
                                // composited into the stack.
                                UnityEngine.Object.DestroyImmediate(faceGO);
                            }
                        }

                        // ResetAspect lets the camera compute its aspect from its target again.
                        cam.fieldOfView = originalFOV;
                        cam.ResetAspect();
                    }

                    // Restore state
                    transform.position = originalPos;
                    // The camera pose is restored after every sample, whichever path ran.
                    transform.rotation = originalRot;
                    // Soft lights go back to their stored state after every sample, so the scene
                    // looks unchanged between frames.
                    RestoreSoftLights(softLights);

                    Shader.SetGlobalFloat("_finalStep", 1);
                    // The camera buffer's contents are no longer needed once the sample is in the
                    // stack.
                    CameraBufferRT.DiscardContents();
                    // The count advances once per sample; GetSafeGoldenPoint and
                    // AdjustProjectionMatrix use it to choose the next points.
                    currentOptimizedSteps++;
                }

                // Blit accumulation to preview
                multipassMat.SetFloat("_step", currentOptimizedSteps);
                // The globals are published again in case the textures were rebuilt during this
                // frame.
                Shader.SetGlobalTexture("_AperturePass", accumulationRT);
                Shader.SetGlobalTexture("_TorsavanView", rtDW);

                // Both branches run the same two final passes: _PreFinalPAss 0 writes rt3 from the
                // stack, then 1 writes rtDW from rt3. On the last sample rendering also stops and
                // a denoise may begin.
                if (currentOptimizedSteps >= finalSteps)
                {
                    finalPassMat.SetFloat("_PreFinalPAss", 0f);
                    Graphics.Blit(accumulationRT, rt3, finalPassMat);
                    finalPassMat.SetFloat("_PreFinalPAss", 1f);
                    Graphics.Blit(rt3, rtDW, finalPassMat);

                    // With active off, later LateUpdates skip sampling and leave rtDW as it is
                    // until ForceRefresh.
                    active = false;

                    // Kick off threaded denoiser (runs on Thread Pool, GPU stays free for next frame)
                    if (useDenoiser && !m_denoiseDoneForCurrentAccumulation && !m_isDenoising)
                    {
                        // Starts at most once per stack; the result is applied in a later
                        // LateUpdate.
                        StartThreadedDenoise();
                    }
                    // The denoised result appears on the preview when the thread finishes — never blocks rendering.
                }
                else
                {
                    finalPassMat.SetFloat("_PreFinalPAss", 0f);
                    Graphics.Blit(accumulationRT, rt3, finalPassMat);
                    finalPassMat.SetFloat("_PreFinalPAss", 1f);
                    Graphics.Blit(rt3, rtDW, finalPassMat);
                }
            }
        }

        // ------------------------------------------------------------------
        // Camera parameter copy
        // ------------------------------------------------------------------
        public static void CopyCameraParameters(Camera sourceCamera, Camera targetCamera)
        {
            // Copies view, clear, culling and quality settings onto a temporary camera, and
            // returns without changes when either camera is null.
            if (sourceCamera == null || targetCamera == null) return;

            targetCamera.clearFlags = sourceCamera.clearFlags;
            targetCamera.backgroundColor = sourceCamera.backgroundColor;
            targetCamera.cullingMask = sourceCamera.cullingMask;
            targetCamera.orthographic = sourceCamera.orthographic;
            targetCamera.orthographicSize = sourceCamera.orthographicSize;
            targetCamera.fieldOfView = sourceCamera.fieldOfView;
            targetCamera.nearClipPlane = sourceCamera.nearClipPlane;
            targetCamera.farClipPlane = sourceCamera.farClipPlane;
            targetCamera.rect = sourceCamera.rect;

            targetCamera.depth = sourceCamera.depth;
            targetCamera.renderingPath = sourceCamera.renderingPath;
            targetCamera.useOcclusionCulling = sourceCamera.useOcclusionCulling;
            targetCamera.allowHDR = sourceCamera.allowHDR;
            targetCamera.allowMSAA = sourceCamera.allowMSAA;
            targetCamera.allowDynamicResolution = sourceCamera.allowDynamicResolution;
            targetCamera.targetDisplay = sourceCamera.targetDisplay;
            targetCamera.depthTextureMode = sourceCamera.depthTextureMode;
            targetCamera.opaqueSortMode = sourceCamera.opaqueSortMode;
            targetCamera.transparencySortMode = sourceCamera.transparencySortMode;

            // URP-specific
            var sourceData = sourceCamera.GetComponent<UniversalAdditionalCameraData>();
            if (sourceData != null)
            {
                var targetData = targetCamera.GetComponent<UniversalAdditionalCameraData>();
                if (targetData == null)
                    targetData = targetCamera.gameObject.AddComponent<UniversalAdditionalCameraData>();

                if (targetData != null)
                {
                    targetData.renderShadows = sourceData.renderShadows;
                    targetData.requiresDepthTexture = sourceData.requiresDepthTexture;
                    targetData.requiresColorTexture = sourceData.requiresColorTexture;
                    targetData.renderPostProcessing = sourceData.renderPostProcessing;
                    targetData.antialiasing = sourceData.antialiasing;
                }
            }
        }

        // ------------------------------------------------------------------
        // Golden angle rendering
        // ------------------------------------------------------------------
        public Vector3 GetSafeGoldenPoint(int index)
        {
            // Points are built on demand; an index past the end returns the last point, so with 20
            // points index 25 gives point 19.
            if (goldenPoints == null || goldenPoints.Length == 0)
                GenerateGoldenAnglePoints();
            if (goldenPoints == null || goldenPoints.Length == 0)
                return Vector3.zero;
            return goldenPoints[Mathf.Clamp(index, 0, goldenPoints.Length - 1)];
        }

        /// <summary>
        /// Shifts the camera's projection by a sub-pixel offset for the sample. Indices 8 and 9 are
        /// the column-2 terms of rows 0 and 1, which move the image in clip space.
        /// </summary>
        void AdjustProjectionMatrix(int i, Camera cameraToModify, bool customProjection = false)
        {
            if (aaPattern == null || aaPattern.Length == 0)
                GenerateGoldenAnglePoints();
            if (aaPattern == null || aaPattern.Length == 0) return;

            int idx = Mathf.Clamp(i, 0, aaPattern.Length - 1);

            // Normally the projection starts from a reset; the stereo path keeps the matrix it set
            // by hand.
            if (!customProjection)
                cameraToModify.ResetProjectionMatrix();

            Matrix4x4 projectionMatrix = cameraToModify.projectionMatrix;

            // Pixel size comes from the camera's target, then CameraBufferRT, then the screen.
            int texWidth = cameraToModify.targetTexture != null ? cameraToModify.targetTexture.width :
                           CameraBufferRT != null ? CameraBufferRT.width : Screen.width;
            int texHeight = cameraToModify.targetTexture != null ? cameraToModify.targetTexture.height :
                            CameraBufferRT != null ? CameraBufferRT.height : Screen.height;

            // Clip space spans 2 units across the image, so 2 / width is one pixel; pattern x
            // 0.707 at width 1920 with antiAliasing 1 gives about 0.00074, or 0.707 pixels.
            float shiftX = (antiAliasing * aaPattern[idx].x) / texWidth * 2f;
            float shiftY = (antiAliasing * aaPattern[idx].y) / texHeight * 2f;

            projectionMatrix[8] += shiftX;
            // The y shift is negated relative to the pattern value.
            projectionMatrix[9] += -shiftY;

            cameraToModify.projectionMatrix = projectionMatrix;
        }

        /// <summary>
        /// Lays out previewPasses points on a golden-angle spiral, roughly 137.5° apart, with
        /// radius sqrt((i + 0.5) / n) so they cover the disc's area evenly; for n = 20 the radii
        /// run from about 0.158 to 0.987. Blade shape scales each radius.
        /// </summary>
        void GenerateGoldenAnglePoints()
        {
            int numPoints = finalSteps;
            // At least two points are made, even for a stack of one.
            if (numPoints < 2) numPoints = 2;
            goldenPoints = new Vector3[numPoints];

            float phi = Mathf.PI * (3f - Mathf.Sqrt(5f));
            for (int i = 0; i < numPoints; i++)
            {
                float theta = i * phi;
                float bladeFactor = Mathf.Abs(Mathf.Sin(theta * (bokehBlades / 2f)));
                float r2 = Mathf.Lerp(1f, bladeCurvature, bladeFactor) * Mathf.Sqrt((i + 0.5f) / numPoints);
                float x = r2 * Mathf.Cos(theta);
                float y = r2 * Mathf.Sin(theta);
                goldenPoints[i] = new Vector3(x, y, 0);
            }

            // Non-zero lens curvature puts radius × curvature into each point's z.
            if (lensCurvature != 0)
            {
                for (int i = 0; i < numPoints; i++)
                {
                    Vector3 v = goldenPoints[i];
                    Vector2 v2 = new Vector2(v.x, v.y);
                    float r2 = v2.magnitude;
                    float lensScale = r2 * lensCurvature;
                    v.z = lensScale;
                    goldenPoints[i] = v;
                }
            }

            // Calculate UV mapping distance: average distance between consecutive points
            float totalDistance = 0f;
            // The average gap between consecutive spiral points is measured before shuffling and
            // published globally.
            for (int i = 0; i < numPoints - 1; i++)
            {
                totalDistance += Vector3.Distance(goldenPoints[i], goldenPoints[i + 1]);
            }
            float avgGoldenDistance = numPoints > 1 ? totalDistance / (numPoints - 1) : 0f;
            Shader.SetGlobalFloat("_TorsavanGoldenPointDistance", avgGoldenDistance);

            // The golden points are reordered, and a sub-pixel pattern of the same length is
            // built.
            ShufflePoints(goldenPoints);
            aaPattern = GenerateRotatedGridPoints(numPoints, true);
        }

        /// <summary>
        /// Lays totalPoints on a near-square grid over [-1, 1]², rotated 45°, optionally shuffled.
        /// Odd or fewer than 2 points give an empty array, which leaves samples without jitter.
        /// Corner points reach about 1.414 from the centre.
        /// </summary>
        public static Vector2[] GenerateRotatedGridPoints(int totalPoints, bool randomize)
        {
            // Early exits
            if (totalPoints < 2 || totalPoints % 2 != 0)
                return Array.Empty<Vector2>();

            // Find the most‐square (numX, numY) factorization
            FindGridDimensions(totalPoints, out int numX, out int numY);

            // For 20 points FindGridDimensions gives 4 columns by 5 rows.
            Vector2[] points = new Vector2[totalPoints];
            float angle = 45f * Mathf.Deg2Rad;
            float cosA = Mathf.Cos(angle);
            float sinA = Mathf.Sin(angle);
            int idx = 0;

            for (int yi = 0; yi < numY; yi++)
            {
                // A single row or column sits at the centre of the range.
                float vNorm = (numY == 1) ? 0.5f : (float)yi / (numY - 1);
                float normY = -1f + 2f * vNorm;

                for (int xi = 0; xi < numX; xi++)
                {
                    float uNorm = (numX == 1) ? 0.5f : (float)xi / (numX - 1);
                    float normX = -1f + 2f * uNorm;

                    float rx = normX * cosA - normY * sinA;
                    float ry = normX * sinA + normY * cosA;

                    points[idx] = new Vector2(rx, ry);
                    idx++;
                }
            }

            // An in-place Fisher–Yates shuffle driven by UnityEngine.Random without a fixed seed,
            // so each call gives a new order.
            if (randomize)
            {
                for (int i = points.Length - 1; i > 0; i--)
                {
                    int j = UnityEngine.Random.Range(0, i + 1);
                    Vector2 temp = points[i];
                    points[i] = points[j];
                    points[j] = temp;
                }
            }

            return points;
        }

        /// <summary>
        /// Finds (numX, numY): the largest factor S of n with S*S <= n gives (S, n / S).
        /// </summary>
        private static void FindGridDimensions(int n, out int numX, out int numY)
        {
            // Try perfect square root grid first
            for (int S = (int)Mathf.Sqrt(n); S >= 1; S--)
            {
                // S = 1 always divides n, so the loop returns before the fallback for any positive
                // n.
                if (n % S == 0)
                {
                    numX = S;
                    numY = n / S;
                    return;
                }
            }

            // Should never reach here if n >= 2, but as a fallback:
            numX = 1;
            numY = n;
        }

        /// <summary>
        /// Fixes the order in which golden points are used, with a different rule for play mode and
        /// edit mode.
        /// </summary>
        void ShufflePoints(Vector3[] gPoints)
        {
            if (Application.isPlaying)
            {
                // Play mode uses a fixed seed, so every accumulation uses the same aperture order.
                // The previous UnityEngine.Random state is restored afterwards, so later Random calls
                // are unaffected.
                UnityEngine.Random.State previousRandomState = UnityEngine.Random.state;
                // The fixed seed gives the same permutation on every call; the saved random state
                // is put back below.
                UnityEngine.Random.InitState(1111);
                for (int i = 0; i < gPoints.Length; i++)
                {
                    Vector3 temp = gPoints[i];
                    int randomIndex = UnityEngine.Random.Range(i, gPoints.Length);
                    gPoints[i] = gPoints[randomIndex];
                    gPoints[randomIndex] = temp;
                }
                UnityEngine.Random.state = previousRandomState;
            }
            else
            {
                // In Edit Mode, sort the array by distance from origin (closest first, outermost last)
                System.Array.Sort(gPoints, (a, b) => a.sqrMagnitude.CompareTo(b.sqrMagnitude));

                // Keep the two innermost points first, then order the rest from outermost to innermost.
                if (gPoints.Length > 2)
                {
                    // With five points sorted as a, b, c, d, e, the result is a, b, e, d, c.
                    System.Array.Reverse(gPoints, 2, gPoints.Length - 2);
                }
            }
        }

        /// <summary>
        /// Shifts a 360 face's camera by the aperture offset and re-aims it at the focal point
        /// straight ahead of where it stood, so only objects at focusDistance stay sharp.
        /// </summary>
        void OffsetApertureAndRefocus(Transform t, float offsetX, float offsetY)
        {
            Vector3 focalPoint = t.TransformPoint(new Vector3(0, 0, focusDistance));
            // The aperture offset is skipped when this camera's position is NaN; a face camera
            // starts at that same position.
            if (!float.IsNaN(transform.position.x))
            {
                t.Translate(Vector3.Scale(new Vector3(offsetX, offsetY, 0),
                    new Vector3(anamorphicRatio, 2f - anamorphicRatio, 1f)), Space.Self);
            }
            t.rotation = Quaternion.LookRotation(focalPoint - t.position, t.up);
        }

        /// <summary>
        /// Makes every splat renderer use the rendering camera during this call, and always
        /// restores the previous cameras afterwards, even when rendering throws.
        /// </summary>
        void RenderCamera(Camera cameraToRender)
        {
            if (cameraToRender == null) return;

            Camera[] previousStochasticCameras = null;
            if (gaussianSplatRenderers != null && gaussianSplatRenderers.Length > 0)
            {
                previousStochasticCameras = new Camera[gaussianSplatRenderers.Length];
                for (int i = 0; i < gaussianSplatRenderers.Length; i++)
                {
                    var splat = gaussianSplatRenderers[i];
                    if (splat != null)
                    {
                        previousStochasticCameras[i] = splat.m_StochasticCamera;
                        splat.m_StochasticCamera = cameraToRender;
                        // Each splat renderer is updated for the sample camera before it renders.
                        splat.UpdateStochasticMesh(cameraToRender, true);
                    }
                }
            }

            try
            {
                cameraToRender.Render();
            }
            finally
            {
                // Restore whatever camera handled the splats before this render call
                if (gaussianSplatRenderers != null && previousStochasticCameras != null)
                {
                    for (int i = 0; i < gaussianSplatRenderers.Length; i++)
                    {
                        var splat = gaussianSplatRenderers[i];
                        if (splat != null)
                        {
                            splat.m_StochasticCamera = previousStochasticCameras[i];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// tmpC keeps a copy of the source; the first pass spreads bright pixels above the
        /// threshold along the aperture direction into tmpA; the second pass smooths that into
        /// tmpB. The composite then combines tmpB with tmpC into the destination. Without both
        /// materials it only copies.
        /// </summary>
        void RenderStreaks(RenderTexture source, RenderTexture destination)
        {
            if (streakMaterial == null || compositeMaterial == null)
            {
                Graphics.Blit(source, destination);
                return;
            }

            RenderTexture tmpA = RenderTexture.GetTemporary(source.width, source.height, 0, source.format);
            RenderTexture tmpB = RenderTexture.GetTemporary(source.width, source.height, 0, source.format);
            RenderTexture tmpC = RenderTexture.GetTemporary(source.width, source.height, 0, source.format);

            streakMaterial.SetInt("_Samples", streakSamples1);
            streakMaterial.SetFloat("_StepSize", streakStepSize1);
            streakMaterial.SetFloat("_OscAmp", 0.5f);
            streakMaterial.SetFloat("_Threshold", streakThreshold);
            streakMaterial.SetFloat("_AddBase", 0f);
            streakMaterial.SetFloat("_Normalize", 0f);
            streakMaterial.SetFloat("_Power", streakPower1);
            // The aperture direction is snapped to one of streakSidesD directions, rotated by
            // streakAngle.
            Vector2 snapped = SnapToPolygon(new Vector2(Shader.GetGlobalVector("_TorsavanAngle").x, Shader.GetGlobalVector("_TorsavanAngle").y), streakSidesD, streakAngle);
            Vector4 lerped = Vector4.Lerp(Shader.GetGlobalVector("_TorsavanAngle"), new Vector4(snapped.x, snapped.y, 0, 0), streakSoftness);
            streakMaterial.SetVector("_Direction", lerped);
            streakMaterial.SetFloat("_Intensity", streakIntensity);
            Graphics.Blit(source, tmpC);
            Graphics.Blit(source, tmpA, streakMaterial);

            streakMaterial.SetInt("_Samples", streakSamples2);
            streakMaterial.SetFloat("_StepSize", streakStepSize2);
            streakMaterial.SetFloat("_OscAmp", 0f);
            streakMaterial.SetFloat("_Threshold", 0f);
            streakMaterial.SetFloat("_AddBase", 0f);
            streakMaterial.SetFloat("_Normalize", 0f);
            streakMaterial.SetFloat("_Power", streakPower2);
            Graphics.Blit(tmpA, tmpB, streakMaterial);

            compositeMaterial.SetTexture("_AddTex", tmpB);
            Graphics.Blit(tmpC, destination, compositeMaterial);

            // All three temporary textures are handed back, so they are borrowed for this call
            // only.
            RenderTexture.ReleaseTemporary(tmpA);
            RenderTexture.ReleaseTemporary(tmpB);
            RenderTexture.ReleaseTemporary(tmpC);
        }

        /// <summary>
        /// Rounds a direction to the nearest of sides equal sectors, keeping its length. With 6
        /// sides and no rotation, (0.5, 0.3) at about 31° snaps to 60° and becomes about (0.29,
        /// 0.50). Fewer than 3 sides or a zero vector return the input unchanged.
        /// </summary>
        static Vector2 SnapToPolygon(Vector2 point, int sides = 6, float rotationDegrees = 0f)
        {
            if (sides < 3) return point;

            float mag = point.magnitude;
            if (mag < Mathf.Epsilon) return point;

            float sector = 2f * Mathf.PI / sides;
            float rotRad = rotationDegrees * Mathf.Deg2Rad;

            float angle = Mathf.Atan2(point.y, point.x) - rotRad;
            angle = Mathf.Repeat(angle, 2f * Mathf.PI);

            float snapped = Mathf.Round(angle / sector) * sector;

            return new Vector2(Mathf.Cos(snapped + rotRad), Mathf.Sin(snapped + rotRad)) * mag;
        }

        /// <summary>
        /// Builds a circle-of-confusion image from focus settings, then offsets the source by it
        /// with a chromatic shift. It copies straight through when either material is missing.
        /// </summary>
        void ReconstructSubFrame(RenderTexture src, RenderTexture dst)
        {
            if (cocMaterial == null || AbberationMaterial == null)
            {
                Graphics.Blit(src, dst);
                return;
            }

            float fov = cam.fieldOfView * Mathf.Deg2Rad;
            float aspect = cam.aspect;
            float vFOV = fov;
            // sensorWidth / aspect is treated as the sensor height, matching the vertical FOV. At
            // 36 and 16:9 that is 20.25, and with 60° the focal length is 10.125 / tan 30° ≈ 17.5.
            float filmSizeM = sensorWidth / aspect;
            float focalLength = (filmSizeM / 2f) / Mathf.Tan(vFOV / 2f);

            cocMaterial.SetFloat("_FocusDistance", focusDistance);
            cocMaterial.SetFloat("_TorsavanFocusDistance", focusDistance);
            cocMaterial.SetFloat("_FocalLength", focalLength);
            cocMaterial.SetFloat("_Aperture", aperture);
            cocMaterial.SetFloat("_TorsavanAperture", aperture);
            cocMaterial.SetFloat("_SensorWidth", sensorWidth);
            cocMaterial.SetFloat("_VisualizationScale", 0f);

            // The same focus and lens values are published globally for other passes.
            Shader.SetGlobalFloat("_TorsavanFocusDistance", focusDistance);
            Shader.SetGlobalFloat("_TorsavanAperture", aperture);
            Shader.SetGlobalFloat("_FocalLength", focalLength);
            Shader.SetGlobalFloat("_SensorWidth", sensorWidth);
            Shader.SetGlobalFloat("_TorsavanReconstructionChromaticAbberration", reconstructionChromaticAbberration);

            // Chromatic aberration amount
            AbberationMaterial.SetFloat("_ChromaShift", reconstructionChromaticAbberration);

            // A temporary HDR buffer holds the CoC pass output for the aberration pass to read as
            // _DepthTex.
            RenderTexture depthBuffer = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.DefaultHDR);
            Graphics.Blit(src, depthBuffer, cocMaterial);
            AbberationMaterial.SetTexture("_DepthTex", depthBuffer);
            Graphics.Blit(src, dst, AbberationMaterial);
            RenderTexture.ReleaseTemporary(depthBuffer);
        }

        /// <summary>
        /// Casts a ray through a normalised screen point and returns the hit distance plus the near
        /// clip distance, or 100 when nothing is hit.
        /// </summary>
        public float GetDistanceFromCamera(Camera camera, Vector2 normalizedScreenPos)
        {
            float pixelX = normalizedScreenPos.x * camera.pixelWidth;
            float pixelY = normalizedScreenPos.y * camera.pixelHeight;
            Vector3 pixelPosition = new Vector3(pixelX, pixelY, 0f);
            Ray ray = camera.ScreenPointToRay(pixelPosition);
            if (Physics.Raycast(ray, out RaycastHit hit))
            {
                return hit.distance + camera.nearClipPlane;
            }
            return 100f;
        }

        // Materials loaded from Resources
        [HideInInspector] public Material multipassMat;
        [HideInInspector] public Material effectMat;
        [HideInInspector] public Material clearPassMat;
        /// <summary>
        /// Used twice per frame with _PreFinalPAss 0 then 1, and also receives the LUT, logo and
        /// grading values.
        /// </summary>
        [HideInInspector] public Material finalPassMat;
        [HideInInspector] public Material depthMat;
        [HideInInspector] public Material HDRPDepthPassMat;
        [HideInInspector] public Material BufferPassMat;
        [HideInInspector] public Material streakMaterial;
        [HideInInspector] public Material compositeMaterial;
        // COCVisualizerHDRP material reference for reconstruction
        [HideInInspector] public Material cocMaterial;
        [HideInInspector] public Material AbberationMaterial;
        /// <summary>
        /// When this is null, 360 and 180 modes render nothing.
        /// </summary>
        [HideInInspector] public Material _360Compositor;
        /// <summary>
        /// When this is null, stereo eyes are blended through multipassMat without placement into
        /// halves.
        /// </summary>
        [HideInInspector] public Material imageCompositorMat;

        // ------------------------------------------------------------------
        // Private fields
        // ------------------------------------------------------------------
        Vector3 lastCamPos;
        /// <summary>
        /// Snapshot values compared by CheckSceneChanges; they start at defaults until the first
        /// comparison fills them.
        /// </summary>
        Quaternion lastCamRot;
        float lastCamFov;
        float lastFocusDistance;
        float lastFStop;
        float lastAnamorphic;
        float lastTiltShift;
        int lastBokehBlades;
        float lastBladeCurvature;
        float lastBokehFill;
        float lastVignette;
        float lastFilmSize;
        float lastAntiAliasing;
        float lastSuperSample;
        float lastStreakIntensity;
        float lastStreakThreshold;
        float lastStreakAngle;
        int lastStreakSides;
        float lastStreakSoftness;
        bool lastSampleReconstruction;
        Vector3 lastFocusTargetPos;

        /// <summary>
        /// A value-type snapshot of one light for change detection; soft-light fields stay zero or
        /// false when the light has no soft-light component.
        /// </summary>
        struct TrackedLightState
        {
            public Vector3 pos;
            public Quaternion rot;
            public Color color;
            public float intensity;
            public float range;
            public float spotAngle;
            public LightType type;
            public bool enabled;
            public bool hasSoftLight;
            public Vector2 softLightSize;
            public float softLightFocusDistance;
            public bool softLightAddMesh;
            public float softLightTorsavanShadowBias;
            public float softLightTorsavanNormalBias;
        }
    }
}
