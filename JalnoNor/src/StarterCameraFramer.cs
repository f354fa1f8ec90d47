using UnityEngine;

/// <summary>
/// Frames the camera on the next model that appears, but only when the current view does not
/// show it usably.
///
/// After a model is picked this waits for the model to finish loading and for its bounds to
/// settle. It then checks ONE thing: is the model actually readable from here? It reframes only
/// when it is not, and uses the flat orbit pitch for anything judged flat.
///
/// Only ever acts on the NEXT model. It holds a reference to whatever is
/// currently loaded and refuses until that is replaced, so it can never frame
/// the boot default it has already seen.
/// </summary>
public class StarterCameraFramer : MonoBehaviour
{
    // How long to wait for a new model after arming before giving up.
    public float armTimeout = 120f;

    // Bounds can change several times while a model finishes loading, so one equal pair
    // is not "done" - require them to hold still for a run of frames.
    public int settleFrames = 15;
    /// <summary>
    /// Upper bound on settling, measured from when the new model was first seen; past it the
    /// current bounds are judged even if still moving.
    /// </summary>
    public float settleTimeout = 4f;

    /// <summary>
    /// Pitch in degrees used when reframing a model that is not judged flat.
    /// </summary>
    public float startPitch = 20f;
    /// <summary>
    /// A flat model viewed from below this pitch, in degrees, counts as seen edge-on and is always
    /// reframed.
    /// </summary>
    public float flatMinPitch = 15f;

    // Acceptable size on screen, as a fraction of the view
    public float minScreenFraction = 0.25f;
    /// <summary>
    /// Above 1.0 the model may overflow the view somewhat before it counts as too big; 1.6 allows
    /// 60% overflow on one axis.
    /// </summary>
    public float maxScreenFraction = 1.6f;

    public bool logDecisions = true;

    public AppManager appManager;
    public OrbitCamera orbitCamera;

    public bool armed;

    /// <summary>
    /// The model that was loaded at arm time; a model is only watched once the current model
    /// differs from it.
    /// </summary>
    GameObject modelAtArm;
    GameObject watched;
    float armTime;
    float settleStart;
    Bounds lastBounds;
    int stillFrames;

    public string lastDecision = "";

    /// <summary>Call when a new model is requested.</summary>
    public void Arm()
    {
        // Recorded so the model already on screen is never taken for the new one.
        modelAtArm = CurrentModel();
        watched = null;
        armed = true;
        // Real time is used so the timeouts still run when time scale is zero.
        armTime = Time.realtimeSinceStartup;
        stillFrames = 0;
    }

    public void Disarm()
    {
        armed = false;
        watched = null;
    }

    GameObject CurrentModel()
    {
        if (appManager == null || appManager.modelImporter == null) return null;
        return appManager.modelImporter.currentModel;
    }

    void LateUpdate()
    {
        if (!armed) return;

        if (orbitCamera == null || appManager == null)
        {
            Disarm();
            return;
        }

        GameObject now = CurrentModel();

        if (watched == null)
        {
            if (Time.realtimeSinceStartup - armTime > armTimeout)
            { Disarm(); return; }
            // Nothing is watched until the importer reports a different model and has left the
            // Loading state.
            if (now == null || now == modelAtArm) return;       // still the old one
            if (appManager.currentState == AppManager.AppState.Loading) return;
            watched = now;
            settleStart = Time.realtimeSinceStartup;
            stillFrames = 0;
            // Seeds the comparison so the first settle frame compares against the bounds seen at
            // pickup.
            if (GetBounds(watched, out Bounds fresh)) lastBounds = fresh;
            return;
        }

        if (now != watched)
        {
            // Replaced while settling - track the new one instead
            watched = null;
            // Cleared so the replacement is accepted on the next frame even if it were the model
            // seen at arm time.
            modelAtArm = null;
            return;
        }

        // A model with no enabled mesh renderers is never judged; it waits until the arm timeout
        // ends it.
        if (!GetBounds(watched, out Bounds b)) return;

        // Has it stopped changing? Bounds can change several times while
        // loading finishes, so one equal pair is not enough.
        float tol = Mathf.Max(0.001f, b.extents.magnitude * 0.01f);
        bool same = (b.center - lastBounds.center).magnitude < tol
                 && (b.size   - lastBounds.size).magnitude   < tol;
        lastBounds = b;
        // Any movement resets the run, so settleFrames must be consecutive still frames.
        stillFrames = same ? stillFrames + 1 : 0;

        bool stalled = Time.realtimeSinceStartup - settleStart > settleTimeout;
        if (stillFrames < settleFrames && !stalled) return;

        // Disarmed before judging so each arm produces at most one decision.
        Disarm();
        Judge(b);
    }

    void Judge(Bounds b)
    {
        if (orbitCamera.interiorMode)
        {
            Decide("skipped: interior view");
            return;
        }

        Camera cam = orbitCamera.GetComponent<Camera>();
        // Without a Camera on the orbit object nothing is decided and lastDecision is left
        // unchanged.
        if (cam == null) return;

        bool flat = IsFlat(b);
        string why = NeedsReframe(cam, b, flat);
        if (why == null)
        {
            // Camera already has it in shot. Leave it alone.
            Decide("view is fine");
            return;
        }

        orbitCamera.FocusOn(b);
        if (flat)
            orbitCamera.SetYawPitch(180f, orbitCamera.flatViewPitch);
        else
            orbitCamera.SetYawPitch(180f, startPitch);
        Decide("reframed (" + why + ")");
    }

    /// <summary>
    /// Shape is only a hint; the framing check below is what decides whether the view is wrong.
    /// </summary>
    bool IsFlat(Bounds b)
    {
        float side = Mathf.Max(b.size.x, b.size.z);
        // Degenerate footprint: a model with no horizontal extent is never flat, which also avoids
        // a zero comparison.
        if (side <= 1e-4f) return false;
        return b.size.y <= side * orbitCamera.flatHeightRatio;
    }

    /// <summary>
    /// Returns the reason to reframe, or null when the view is already usable.
    /// Projects the eight bounds corners through the camera, so it answers
    /// "can I actually work on this model from here" rather than comparing raw
    /// angles that mean nothing without knowing viewport and field of view.
    /// </summary>
    string NeedsReframe(Camera cam, Bounds b, bool flat)
    {
        // Positive pitch means looking down; forward.y is clamped because Asin returns NaN outside
        // -1..1.
        float pitch = -Mathf.Asin(Mathf.Clamp(cam.transform.forward.y, -1f, 1f))
                      * Mathf.Rad2Deg;

        if (flat && pitch < flatMinPitch) return "flat model seen edge-on";

        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        Vector3 c = b.center, e = b.extents;

        // Bits 0, 1 and 2 of i pick the min or max side on x, y and z, giving all eight corners.
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = c + new Vector3(
                (i & 1) == 0 ? -e.x : e.x,
                (i & 2) == 0 ? -e.y : e.y,
                (i & 4) == 0 ? -e.z : e.z);
            Vector3 vp = cam.WorldToViewportPoint(corner);
            // A corner at or behind the camera plane makes the viewport projection meaningless, so
            // that alone forces a reframe.
            if (vp.z <= 0.0f) return "model behind the camera";
            minX = Mathf.Min(minX, vp.x); maxX = Mathf.Max(maxX, vp.x);
            minY = Mathf.Min(minY, vp.y); maxY = Mathf.Max(maxY, vp.y);
        }

        float cx = (minX + maxX) * 0.5f;
        float cy = (minY + maxY) * 0.5f;
        // The centre of the projected box must lie in the middle 70% of the view on both axes.
        if (cx < 0.15f || cx > 0.85f || cy < 0.15f || cy > 0.85f)
            return "model off center";

        float w = maxX - minX, h = maxY - minY;
        // Too small only when both sides are under the limit; one long thin side is enough to work
        // with.
        if (w < minScreenFraction && h < minScreenFraction)
            return "model too small";
        if (w > maxScreenFraction || h > maxScreenFraction)
            return "model too big";

        return null;
    }

    static bool GetBounds(GameObject root, out Bounds bounds)
    {
        bounds = new Bounds();
        bool any = false;
        // Inactive children are excluded, and disabled renderers are skipped below, so bounds
        // match what is drawn.
        Renderer[] rends = root.GetComponentsInChildren<Renderer>(false);
        foreach (Renderer r in rends)
        {
            if (r == null || !r.enabled) continue;
            // Other renderer kinds, such as particles or lines, would inflate the bounds.
            if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
            if (!any) { bounds = r.bounds; any = true; }
            else bounds.Encapsulate(r.bounds);
        }
        return any;
    }

    void Decide(string text)
    {
        lastDecision = text;
        if (logDecisions) Debug.Log("[StarterCameraFramer] " + text);
    }
}
