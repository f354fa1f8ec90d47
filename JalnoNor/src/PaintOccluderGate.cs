using UnityEngine;

/// <summary>
/// Lets paint land only on surfaces that are visible from the camera, not through
/// whatever sits in front of them.
///
/// Once a frame the occluder component builds a depth map from the view camera. This
/// pushes that map, together with the camera's projection and world-to-camera matrices,
/// as shader globals, and the paint shaders discard anything that lies behind it. When
/// symmetry is mirroring, a second map is built with the reflection matrix so mirrored
/// strokes are tested against the mirrored geometry.
///
/// Assign a camera in the inspector, or leave the slot empty and it uses the occluder's
/// camera, or Camera.main. When no map can be built the gate switches itself off and
/// paint goes through as before.
/// </summary>
public class PaintOccluderGate : MonoBehaviour
{
    public MultiverseOccluderDepth occluder;
    public Camera viewCamera;            // defaults to the occluder's camera, then Camera.main

    public bool gateEnabled = true;
    public SymmetrySettings symmetry;    // used to build the mirrored depth map
    public bool mirrorGateEnabled = true;

    [Tooltip("Added on top of the occluder's own depth bias.")]
    public float extraBias = 0f;

    public string lastBuildNote = "never run";   // the inspector's window into why the gate is off
    public string lastMirrorBuildNote = "never run";

    public int lastBuildFrame;
    public bool lastBuildOk;
    public int lastOccluderCount;
    public bool lastMirrorBuildOk;
    string mirrorAnnounced = "";

    static readonly int OccDepthId = Shader.PropertyToID("_SmpOccDepth");
    static readonly int OccVPId    = Shader.PropertyToID("_SmpOccVP");
    static readonly int OccCamVId  = Shader.PropertyToID("_SmpOccCamV");
    static readonly int OccOnId    = Shader.PropertyToID("_SmpOccOn");
    static readonly int OccFlipYId = Shader.PropertyToID("_SmpOccFlipY");
    static readonly int OccBiasId  = Shader.PropertyToID("_SmpOccBias");
    static readonly int OccSlopeBiasId = Shader.PropertyToID("_SmpOccSlopeBias");
    static readonly int OccMirrorDepthId = Shader.PropertyToID("_SmpOccMirrorDepth");
    static readonly int OccMirrorMId     = Shader.PropertyToID("_SmpOccMirrorM");
    static readonly int OccMirrorOnId    = Shader.PropertyToID("_SmpOccMirrorOn");

    /// <summary>The gate the stroke code should use, creating one if none is in the scene.</summary>
    public static PaintOccluderGate Resolve(Component host)
    {
        // Any gate already in the scene is reused, so all strokes share one depth map per frame.
        PaintOccluderGate gate = UnityEngine.Object.FindObjectOfType<PaintOccluderGate>();
        if (gate != null) return gate;

        if (host == null) return null;
        return host.gameObject.AddComponent<PaintOccluderGate>();
    }

    /// <summary>Rebuilds the depth map once per frame, no matter how many strokes touch it.</summary>
    public bool EnsureForFrame()
    {
        // The cached result holds for the whole frame, including a failure; Invalidate resets the
        // frame marker to force a rebuild.
        if (lastBuildFrame == Time.frameCount) return lastBuildOk;

        lastBuildFrame = Time.frameCount;
        // Cleared before any early return so a failed build can't leave a stale success for this
        // frame.
        lastBuildOk = false;

        if (!gateEnabled)
        {
            lastBuildNote = "off (gateEnabled false)";
            PushDisabled();
            return false;
        }

        if (!EnsureOccluder())
        {
            lastBuildNote = "no occluder component / no PaintEngine - gate OFF";
            PushDisabled();
            return false;
        }
        // A failed build switches the shader gate off so paint reaches every surface instead of
        // being tested against an empty map.
        if (!occluder.Build())
        {
            lastOccluderCount = occluder.lastOccluderCount;
            lastBuildNote = "map build produced nothing (occluders " + lastOccluderCount +
                            ") - gate OFF, paint-through is back";
            PushDisabled();
            return false;
        }

        lastBuildOk = true;
        lastOccluderCount = occluder.lastOccluderCount;
        PushGlobals();
        // The mirror map is only attempted after the main map succeeds; on main failure
        // PushDisabled already switches the mirror off.
        BuildMirrorForFrame();
        lastBuildNote = "live (occluders " + lastOccluderCount +
                        ", " + (occluder.flipCalibrated ? occluder.flipCalibrationNote : "flip not yet calibrated") + ")";
        return true;
    }

    /// <summary>
    /// Pushes the depth map, the camera's two matrices, the flip and the biases as shader
    /// globals and switches the gate on. Without a map or a camera the gate is switched off.
    /// </summary>
    public void PushGlobals()
    {
        if (occluder == null || occluder.depthMap == null) { PushDisabled(); return; }
        Camera cam = ResolveCamera();
        if (cam == null) { PushDisabled(); return; }

        Matrix4x4 camV = cam.worldToCameraMatrix;
        Shader.SetGlobalTexture(OccDepthId, occluder.depthMap);
        // Projection times view, in that order, maps a world point to clip space for the depth
        // test.
        Shader.SetGlobalMatrix(OccVPId, cam.projectionMatrix * camV);
        Shader.SetGlobalMatrix(OccCamVId, camV);
        Shader.SetGlobalFloat(OccFlipYId, occluder.ShaderFlipValue());
        // Biases are floored at zero so a negative extraBias can't make surfaces fail the test
        // against their own depth.
        Shader.SetGlobalFloat(OccBiasId, Mathf.Max(0f, occluder.depthBias + extraBias));
        Shader.SetGlobalFloat(OccSlopeBiasId, Mathf.Max(0f, occluder.slopeBias));
        Shader.SetGlobalFloat(OccOnId, 1f);
    }

    /// <summary>
    /// Builds this frame's mirrored depth map and pushes it, with the reflection matrix,
    /// as globals. The status line is logged whenever it changes.
    ///
    /// When symmetry isn't mirroring or the build fails, the mirror gate is switched off
    /// and mirrored strokes paint unoccluded.
    /// </summary>
    void BuildMirrorForFrame()
    {
        BuildMirrorCore();

        // Logging only on change keeps the console quiet when the status repeats every frame.
        if (lastMirrorBuildNote != mirrorAnnounced)
        {
            mirrorAnnounced = lastMirrorBuildNote;
            Debug.Log("[PaintOccluderGate] Mirror occlusion " + mirrorAnnounced);
        }
    }

    void BuildMirrorCore()
    {
        lastMirrorBuildOk = false;

        // symmetry is searched lazily each build while unset, so one added later is picked up.
        if (symmetry == null) symmetry = UnityEngine.Object.FindObjectOfType<SymmetrySettings>();

        if (!mirrorGateEnabled)
        {
            lastMirrorBuildNote = "off (mirrorGateEnabled false)";
            Shader.SetGlobalFloat(OccMirrorOnId, 0f);
            return;
        }
        if (symmetry == null || !symmetry.CanMirror())
        {
            lastMirrorBuildNote = "off (symmetry not mirroring)";
            Shader.SetGlobalFloat(OccMirrorOnId, 0f);
            return;
        }

        Matrix4x4 mirrorM = symmetry.ReflectionMatrix();
        // occluder is known non-null here because this only runs after a successful main build.
        if (!occluder.BuildMirror(mirrorM) || occluder.mirrorDepthMap == null)
        {
            lastMirrorBuildNote = "mirror map build produced nothing - mirror gate OFF";
            Shader.SetGlobalFloat(OccMirrorOnId, 0f);
            return;
        }

        Shader.SetGlobalTexture(OccMirrorDepthId, occluder.mirrorDepthMap);
        Shader.SetGlobalMatrix(OccMirrorMId, mirrorM);
        Shader.SetGlobalFloat(OccMirrorOnId, 1f);

        lastMirrorBuildOk = true;
        lastMirrorBuildNote = "live (axis " + symmetry.axis + ", plane " + symmetry.PlaneCoordinate().ToString("0.###") +
                              ", occluders " + occluder.lastMirrorOccluderCount + ")";
    }

    public void PushDisabled()
    {
        Shader.SetGlobalFloat(OccOnId, 0f);
        Shader.SetGlobalFloat(OccMirrorOnId, 0f);
    }

    /// <summary>Call after a build settings change so the next frame rebuilds.</summary>
    public void Invalidate() { lastBuildFrame = 0; }

    bool EnsureOccluder()
    {
        if (occluder == null) occluder = UnityEngine.Object.FindObjectOfType<MultiverseOccluderDepth>();
        // With no occluder in the scene one is added here, so the gate never returns false just
        // because the component is missing.
        if (occluder == null) occluder = gameObject.AddComponent<MultiverseOccluderDepth>();
        if (occluder == null) return false;

        if (occluder.viewCamera == null) occluder.viewCamera = ResolveCamera();
        if (occluder.paintEngine == null) occluder.paintEngine = UnityEngine.Object.FindObjectOfType<PaintEngine>();

        // The gate needs both a camera and a paint engine; either missing keeps it off.
        return occluder.viewCamera != null && occluder.paintEngine != null;
    }

    Camera ResolveCamera()
    {
        if (viewCamera != null) return viewCamera;
        // The fallback camera is cached in viewCamera, so later changes to the occluder's camera
        // aren't followed.
        if (occluder != null && occluder.viewCamera != null) viewCamera = occluder.viewCamera;
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    /// <summary>
    /// Switching both flags off when disabled stops shaders testing against a map that is no longer
    /// kept current.
    /// </summary>
    void OnDisable() { PushDisabled(); }
}
