using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using PaintCore;

/// <summary>
/// Click-to-pick color from the painted result texture (with Average mode that averages a
/// disc across the mesh). A left press with the eyedropper armed picks live while dragging and
/// again on release; a right tap picks only when released at rest.
/// </summary>
public class EyedropperController : MonoBehaviour
{
    private const int TapNone = 0;
    private const int TapRight = 1;
    private const int TapMiddle = 2;
    /// <summary>
    /// tapButton compares against 3 below, which equals TapLeft.
    /// </summary>
    private const int TapLeft = 3;

    // Tap thresholds: a click-and-release at rest, no drag, default time budget.
    public float tapMaxMovePixels = 5f;
    public float tapMaxDurationSeconds = 1f;

    // Average-disc radius clamp in pixels. The disc is sized off the
    // brush diameter and clamped into this range.
    public float averageRadiusMinPx = 3f;
    public float averageRadiusMaxPx = 16f;
    /// <summary>
    /// Last computed radius, used when the brush settings or camera are missing.
    /// </summary>
    float lastAverageRadiusPx = 8f;

    [Header("References")]
    public PaintEngine paintEngine;
    public OrbitCamera orbitCamera;
    public UnityEngine.Camera viewCamera;
    public PaintInputBlocker paintInputBlocker;
    public ToolsPanel toolsPanel;
    public bool averageMode;

    [Tooltip("Brush size source for the Average disc, so it always matches what a " +
             "stroke will actually cover.")]
    public DecalSettings brushSettings;
    public DecalBrushController decalBrush;
    [Tooltip("Sampling UVs can share one material, but enabling every slot-bearing channel " +
             "it also imports emission / normal / AO / detail channels as 'source colours' " +
             "for this picker only. The eyedropper pulls the bright highlight bloom of a " +
             "specular map as that channel's source red - exporting fine, but emitting light " +
             "into a paintable map it was never meant to touch.")]
    public EyedropperChannelPicker channelPicker;
    // Diagnostics
    public PaintManager lastSamplePm;
    public Vector2 lastSampleUv;

    private UIDocument uiDocument;

    private int tapButton;
    private Vector2 tapDownPos;
    private float tapDownTime;

    public void Initialize(UIDocument doc, PaintEngine engine)
    {
        uiDocument = doc;
        paintEngine = engine;

        if (viewCamera == null)
            viewCamera = UnityEngine.Camera.main;

        // The stored preference wins, with the inspector value as its default.
        averageMode = UserPreferences.GetEyedropperAverage(averageMode);
        if (brushSettings == null)
            brushSettings = FindObjectOfType<DecalSettings>(true);
    }

    /// <summary>
    /// Sets Average mode and stores the choice in the user preferences.
    /// </summary>
    public void SetAverageMode(bool on)
    {
        averageMode = on;
        UserPreferences.SaveEyedropperAverage(on);
    }

    /// <summary>Average-disc radius in pixels, matching the active brush.</summary>
    public float CurrentAverageRadiusPx()
    {
        if (brushSettings == null)
            brushSettings = FindObjectOfType<DecalSettings>(true);
        if (viewCamera == null)
            viewCamera = UnityEngine.Camera.main;
        if (brushSettings == null || viewCamera == null)
            return Mathf.Clamp(lastAverageRadiusPx, averageRadiusMinPx, averageRadiusMaxPx);

        // Anchor the measurement at the pointer's surface point, so the disc
        // matches the brush where it would actually stroke. The orbit pivot,
        // then a point in front of the camera, are the fallbacks.
        Vector2 anchor = PointerInput.HasDevice()
            ? (Vector2)PointerInput.Position()
            : new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        UnityEngine.Ray anchorRay = viewCamera.ScreenPointToRay(anchor);
        Vector3 surface;
        if (paintEngine != null
                ? paintEngine.PaintRaycast(anchorRay, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(),
                    out UnityEngine.RaycastHit anchorHit)
                : Physics.Raycast(anchorRay, out anchorHit, Mathf.Infinity,
                    OrientationGizmo.PaintRaycastMask()))
        {
            surface = anchorHit.point;
        }
        else if (orbitCamera != null && orbitCamera.TryGetPivotWorldPosition(out Vector3 pivotPoint))
        {
            surface = pivotPoint;
        }
        else
        {
            // Five units ahead stands in for a surface when neither ray nor pivot gives one.
            surface = viewCamera.transform.position + viewCamera.transform.forward * 5f;
        }

        Vector3 pointScr = viewCamera.WorldToScreenPoint(surface);
        Vector3 edgeScr = viewCamera.WorldToScreenPoint(
            surface + viewCamera.transform.right * brushSettings.radius);
        float screenRadius = Vector2.Distance(
            new Vector2(pointScr.x, pointScr.y),
            new Vector2(edgeScr.x, edgeScr.y));

        // E.g. a projected 40 px is clamped to 16 px, and 1 px to 3 px with the defaults.
        lastAverageRadiusPx = Mathf.Clamp(screenRadius, averageRadiusMinPx, averageRadiusMaxPx);
        return lastAverageRadiusPx;
    }

    /// <summary>True while Average mode is on AND the eyedropper tool is the armed one.</summary>
    public bool AverageActive()
    {
        return averageMode && toolsPanel != null && toolsPanel.EyedropperActive;
    }

    private void Update()
    {
        if (paintEngine == null || !paintEngine.isPainting)
        {
            // Every early exit resets tapButton, so a tap half-finished when input was blocked
            // never completes later.
            tapButton = 0;
            return;
        }

        if (!PointerInput.HasDevice())
        {
            tapButton = 0;
            return;
        }

        // Don't pick while the viewport is orbiting/the orbit camera is blocking input —
        // a click that becomes an orbit drag could otherwise look like a valid pick.
        if (orbitCamera != null && orbitCamera.blockInput)
        {
            tapButton = 0;
            return;
        }

        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            tapButton = 0;
            return;
        }

        // noRightTapInObjectTools disables picking while the object tool is
        // active, unless a left tap is already in progress.
        if (noRightTapInObjectTools && tapButton != 3 && toolsPanel != null && toolsPanel.ObjectToolActive())
        {
            tapButton = 0;
            return;
        }

        bool blockingModifier = AltOrCmdHeld();
        bool inSuppress = Time.unscaledTime < suppressRightTapUntil;
        // A right tap that began before the window opened is cancelled when the window starts.
        if (inSuppress && tapButton == TapRight) tapButton = TapNone;

        if (tapButton == TapNone)
        {
            if (PointerInput.RightWasPressedThisFrame() && !blockingModifier && !inSuppress)
            {
                BeginTap(TapRight);
            }
            else if (PointerInput.WasPressedThisFrame()
                     && !blockingModifier
                     && toolsPanel != null && toolsPanel.EyedropperActive)
            {
                BeginTap(TapLeft);
            }

            // A press that lands on UI is dropped at once, so it neither picks now nor on release.
            if (tapButton != TapNone && IsPointerOverUI(tapDownPos)) { tapButton = TapNone; return; }

            if (tapButton == TapLeft)
                LivePick(tapDownPos);
            return;
        }

        // Left tap: release-tap or drag repaint.
        if (tapButton == TapLeft)
        {
            if (PointerInput.WasReleasedThisFrame())
            {
                Vector2 releasePos = PointerInput.Position();
                tapButton = TapNone;
                // The release pick is the final one, and it is skipped when released over UI.
                if (!IsPointerOverUI(releasePos))
                    Pick(releasePos);
            }
            else
            {
                Vector2 now = PointerInput.Position();
                if (!IsPointerOverUI(now))
                    LivePick(now);
            }
            return;
        }

        // Right tap: completion on release; cancellation via movement or time.
        bool releaseEvent =
            (tapButton == TapRight && PointerInput.RightWasReleasedThisFrame())
            || (tapButton == TapMiddle && PointerInput.WasReleasedThisFrame());
        if (!releaseEvent)
        {
            // Moving past the threshold or holding too long cancels a right tap before release, so
            // an orbit drag never ends as a pick.
            if ((PointerInput.Position() - tapDownPos).magnitude > tapMaxMovePixels
                || Time.unscaledTime - tapDownTime > tapMaxDurationSeconds)
            {
                tapButton = TapNone;
            }
            return;
        }

        Vector2 pos = PointerInput.Position();
        float moved = (pos - tapDownPos).magnitude;
        float dt = Time.unscaledTime - tapDownTime;
        tapButton = TapNone;
        // Checked again on release, since movement can happen between the last frame and the
        // release.
        if (moved > tapMaxMovePixels || dt > tapMaxDurationSeconds) return;
        if (IsPointerOverUI(pos)) return;

        Pick(pos);
    }

    private void BeginTap(int button)
    {
        tapButton = button;
        tapDownPos = PointerInput.Position();
        tapDownTime = Time.unscaledTime;
    }

    /// <summary>
    /// Ignores new right taps for rightTapSuppressSeconds from now.
    /// </summary>
    public void SuppressRightTap()
    {
        // Uses unscaled time so the window is unaffected by Time.timeScale.
        suppressRightTapUntil = Time.unscaledTime + rightTapSuppressSeconds;
    }

    static bool AltOrCmdHeld()
    {
        var kb = UnityEngine.InputSystem.Keyboard.current;
        return kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed
                           || kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed);
    }

    /// <summary>
    /// Final pick at screen position pos: reads the full painted result at the
    /// hit UV, sets the brush color from it and selects the source channels.
    /// </summary>
    private void Pick(Vector2 pos)
    {
        if (AverageActive())
        {
            PickAverage(pos);
            return;
        }

        if (viewCamera == null)
            viewCamera = UnityEngine.Camera.main;
        if (viewCamera == null)
            return;

        UnityEngine.Ray ray = viewCamera.ScreenPointToRay(pos);

        if (!(paintEngine != null
                ? paintEngine.PaintRaycast(ray, Mathf.Infinity,
                                           OrientationGizmo.PaintRaycastMask(), out RaycastHit hit)
                : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask())))
            return;

        if (hit.triangleIndex < 0)
            return;

        PaintManager pm = ResolvePaintManager(hit);
        if (pm == null || !pm.Initialized)
            return;

        // The brush's hover preview must not end up in the picked color.
        if (decalBrush == null)
            decalBrush = FindObjectOfType<DecalBrushController>(true);
        if (decalBrush != null)
            decalBrush.RevertHoverPreview();

        UnityEngine.Texture2D result = pm.GetResultTexture(true);
        if (result == null)
            return;

        Vector2 uv = hit.textureCoord;
        Color picked = result.GetPixelBilinear(uv.x, uv.y);
        // The texture from GetResultTexture is destroyed right after the read.
        Destroy(result);

        EyedropperChannelPicker picker = ChannelPicker();
        if (picker != null) picked = picker.ResolveAlbedo(pm, picked);
        // Alpha is forced to one, so picking never changes brush opacity.
        paintEngine.SetBrushColorFromTool(new Color(picked.r, picked.g, picked.b, 1f));
        if (picker != null)
        {
            picker.PickChannels(pm, uv);
            Debug.Log("[Eyedropper] pick uv=" + uv.ToString("F3") + " albedo: " + picker.lastAlbedoReport +
                      " | " + picker.lastReport);
        }
    }

    /// <summary>
    /// Pick while the left button is held: samples the live result and updates the brush color.
    /// </summary>
    private void LivePick(Vector2 pos)
    {
        if (paintEngine == null) return;

        if (AverageActive())
        {
            PickAverage(pos);
            return;
        }

        if (SampleColorAt(pos, out Color color))
        {
            paintEngine.SetBrushColorFromTool(color);
            PickChannelsFromLastSample();
        }
    }

    /// <summary>
    /// Average mode: takes the center sample plus two rings of samples around it,
    /// at the area the active brush would actually cover.
    /// </summary>
    private void PickAverage(Vector2 pos)
    {
        if (paintEngine == null) return;

        float radius = CurrentAverageRadiusPx();
        float acc_r = 0f, acc_g = 0f, acc_b = 0f;
        int count = 0;
        PaintManager channelPm = null;
        Vector2 channelUv = Vector2.zero;

        if (SampleColorAt(pos, out Color center))
        {
            acc_r += center.r; acc_g += center.g; acc_b += center.b;
            count++;
            // Channels come from the centre sample only; if the centre misses, no channels are
            // picked even when ring samples hit.
            channelPm = lastSamplePm;
            channelUv = lastSampleUv;
        }

        const int innerCount = 6;
        for (int i = 0; i < innerCount; i++)
        {
            float ang = i * Mathf.PI * 2f / innerCount;
            // Six samples at half radius, sixty degrees apart, starting on the right-hand axis.
            Vector2 offset = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * (radius * 0.5f);
            if (SampleColorAt(pos + offset, out Color c))
            {
                acc_r += c.r; acc_g += c.g; acc_b += c.b;
                count++;
            }
        }

        const int outerCount = 10;
        for (int i = 0; i < outerCount; i++)
        {
            // Ten outer samples offset by half a step (18 degrees) so they sit between the inner
            // ones' angles.
            float ang = (i + 0.5f) * Mathf.PI * 2f / outerCount;
            Vector2 offset = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * radius;
            if (SampleColorAt(pos + offset, out Color c))
            {
                acc_r += c.r; acc_g += c.g; acc_b += c.b;
                count++;
            }
        }

        // Misses are skipped and the mean is over hits only; e.g. 12 hits out of 17 divides by 12.
        if (count == 0) return;

        paintEngine.SetBrushColorFromTool(new Color(acc_r / count, acc_g / count, acc_b / count, 1f));
        EyedropperChannelPicker pickerAvg = ChannelPicker();
        if (pickerAvg != null && channelPm != null) pickerAvg.PickChannels(channelPm, channelUv);
    }

    /// <summary>
    /// Samples the live painted result color under the given screen position.
    /// </summary>
    public bool SampleColorAt(Vector2 screenPos, out Color color)
    {
        color = Color.white;

        if (viewCamera == null)
            viewCamera = UnityEngine.Camera.main;
        if (viewCamera == null)
            return false;

        UnityEngine.Ray ray = viewCamera.ScreenPointToRay(screenPos);

        // Same filtered query the strokes use.
        if (!(paintEngine != null
                ? paintEngine.PaintRaycast(ray, Mathf.Infinity,
                                           OrientationGizmo.PaintRaycastMask(), out RaycastHit hit)
                : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask())))
            return false;

        if (hit.triangleIndex < 0)
            return false;

        PaintManager pm = ResolvePaintManager(hit);
        if (pm == null || !pm.Initialized)
            return false;

        RenderTexture rt = pm.GetResultRenderTexture();
        if (rt == null)
            return false;

        Vector2 uv = hit.textureCoord;

        // Nearest texel, clamped so u or v of exactly 1 maps to the last row or column instead of
        // past it.
        int px = Mathf.Clamp(Mathf.FloorToInt(uv.x * rt.width), 0, rt.width - 1);
        int py = Mathf.Clamp(Mathf.FloorToInt(uv.y * rt.height), 0, rt.height - 1);

        // Lazy-allocated 1x1 sample buffer, reused for every sample.
        if (previewSampleTex == null)
            previewSampleTex = new UnityEngine.Texture2D(1, 1, TextureFormat.ARGB32, false);

        RenderTexture previousRT = RenderTexture.active;
        // ReadPixels reads from the active render texture, so rt is made active and the previous
        // one restored afterwards.
        RenderTexture.active = rt;
        previewSampleTex.ReadPixels(new Rect(px, py, 1, 1), 0, 0, false);
        previewSampleTex.Apply(false);
        RenderTexture.active = previousRT;

        Color resolved = previewSampleTex.GetPixel(0, 0);
        EyedropperChannelPicker pickerSample = ChannelPicker();
        if (pickerSample != null) resolved = pickerSample.ResolveAlbedo(pm, resolved);
        color = new Color(resolved.r, resolved.g, resolved.b, 1f);

        // Recorded only on success, so a miss leaves the previous sample in place.
        lastSamplePm = pm;
        lastSampleUv = uv;

        return true;
    }

    public EyedropperChannelPicker ChannelPicker()
    {
        if (channelPicker == null)
            channelPicker = FindObjectOfType<EyedropperChannelPicker>(true);
        // With none in the scene, one is added to this object, so this method always returns a
        // picker.
        if (channelPicker == null)
            channelPicker = gameObject.AddComponent<EyedropperChannelPicker>();
        return channelPicker;
    }

    void PickChannelsFromLastSample()
    {
        var picker = ChannelPicker();
        if (picker != null && lastSamplePm != null) picker.PickChannels(lastSamplePm, lastSampleUv);
    }

    private PaintManager ResolvePaintManager(RaycastHit hit)
    {
        if (paintEngine == null) return null;

        GameObject hitObj = hit.collider != null ? hit.collider.gameObject : null;
        if (hitObj == null) return null;

        Mesh hitMesh = GetHitMesh(hit);
        int hitSubMesh = hitMesh != null ? SubMeshFromTriangle(hitMesh, hit.triangleIndex) : 0;

        PaintManager fallback = null;
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized) continue;
            if (pm.gameObject != hitObj) continue;
            if (pm.SubMesh == hitSubMesh) return pm;
            // Keeps the first match on the hit object, for when no manager has the hit submesh.
            fallback = fallback == null ? pm : fallback;
        }
        return fallback;
    }

    private static Mesh GetHitMesh(RaycastHit hit)
    {
        return PaintGate.HitMesh(hit);
    }

    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        return PaintGate.SubmeshOf(mesh, triangleIndex);
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return false;

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
            return false;

        // Screen y is flipped because screen space has its origin at the bottom and the panel at
        // the top.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    UnityEngine.Texture2D previewSampleTex; // 1x1 scratch for SampleColorAt

    // Right taps starting before this time are ignored.
    public float suppressRightTapUntil;

    public bool noRightTapInObjectTools = true;

    // Suppress window after orbit drag end to swallow phantom right-click events.
    public float rightTapSuppressSeconds = 0.35f;
}
