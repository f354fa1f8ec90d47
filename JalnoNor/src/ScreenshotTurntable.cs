using UnityEngine;


/// <summary>
/// Spins the loaded model in place while the Screenshot mode is open, so multi-angle shots - a side, the
/// top, three-quarters - need no re-import and no mouse dragging.
///
/// It turns the MODEL OBJECT, nothing else: the camera, the lights and the floor stay put, and the turn
/// is centered on the mesh's bounds so the model turns about its own middle instead of circling a spot
/// off to one side.
///
/// It pauses while a shot is in progress: a picture taken mid-spin would otherwise end up at whatever
/// angle the frames happened to render at.
/// </summary>
public class ScreenshotTurntable : MonoBehaviour
{
    [Tooltip("Assigned automatically")] public ModelImporter modelImporter;
    [Tooltip("Assigned automatically")] public ScreenshotCapture capture;

    /// <summary>Turn rate as a fraction of topSpeed: -1 to 1, sign = direction, 0 = stopped. Set from the
    /// bar slider each frame and from the sidebar's Spin row.</summary>
    [HideInInspector] public float spin = 0f;

    [Tooltip("Degrees per second the turntable runs at FULL spin - the ends of both sliders. The Top Speed " +
             "row on the sidebar sets it, 90 a second (a quarter turn) by default.")]
    public float topSpeed = 90f;
    [Tooltip("The sidebar's Top Speed slider spans this range.")]
    public float minTopSpeed = 10f;
    public float maxTopSpeed = 360f;
    [Tooltip("Spin values within this of zero read as stopped, so a slider resting near the middle does not " +
             "creep the model.")]
    public float deadZone = 0.03f;

    // The point the model turns about: its bounds center, read once per model and per fresh start.
    [HideInInspector] public Vector3 pivot;
    [HideInInspector] public GameObject pivotModel;
    [HideInInspector] public bool hasPivot = false;

    // Degrees turned since the current spin began.
    [HideInInspector] public float degreesTurned;

    /// <summary>Wire references after the capture rig exists.</summary>
    public void Initialize(ModelImporter importer, ScreenshotCapture screenshotCapture)
    {
        modelImporter = importer;
        capture = screenshotCapture;
        // A stored preference outside the slider range is clamped back into it on load.
        topSpeed = Mathf.Clamp(UserPreferences.GetScreenshotSpinTop(topSpeed),
                               minTopSpeed, maxTopSpeed);
    }

    /// <summary>True while the model is turning: drives the bar button's Spin/Stop label.</summary>
    public bool IsSpinning()
    {
        return spin != 0f;
    }

    /// <summary>
    /// Start, stop, or reverse the turn from the bar slider's -1 to 1 value. Reaching zero is a stop; a
    /// fresh start re-reads the model's bounds center as the pivot. Direction changes re-latch nothing.
    /// </summary>
    public void SetSpin(float value)
    {
        float v = Mathf.Clamp(value, -1f, 1f);
        // Values just off centre, for example 0.02 with the default deadZone, become an exact 0 so
        // that IsSpinning and Update's early return treat them as stopped.
        if (Mathf.Abs(v) < deadZone)
            v = 0f;
        // Only a start from standstill resets the pivot and counter; moving from 0.5 to -0.5 keeps
        // both.
        if (spin == 0f && v != 0f)
        {
            // A fresh start: re-latch the pivot and zero the readout.
            hasPivot = false;
            degreesTurned = 0f;
        }
        spin = v;
    }

    /// <summary>Stop the turntable. The model keeps the angle it reached.</summary>
    public void Stop()
    {
        spin = 0f;
    }

    /// <summary>
    /// Set the speed at the ENDS of the Spin slider, and remember it.
    /// </summary>
    public void SetTopSpeed(float degreesPerSecond)
    {
        topSpeed = Mathf.Clamp(degreesPerSecond, minTopSpeed, maxTopSpeed);
        UserPreferences.SaveScreenshotSpinTop(topSpeed);
    }

    /// <summary>The turn the model is making right now, in degrees per second, signed.</summary>
    public float DegreesPerSecond()
    {
        return spin * topSpeed;
    }

    /// <summary>A slider as text: the percentage, and which way it is turning.</summary>
    public static string Describe(float spinValue)
    {
        int pct = Mathf.RoundToInt(Mathf.Abs(spinValue) * 100f);
        if (pct == 0)
            return "Off";
        return (spinValue > 0f ? "CW " : "CCW ") + pct + "%";
    }

    private void Update()
    {
        if (spin == 0f)
            return;
        // Skipping the frame during a capture also skips the pivot check, so the model is not
        // moved at all mid-shot.
        if (capture != null && capture.busy)
            return;

        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (model == null)
        {
            // Clearing the flag makes the next model that appears read its own pivot.
            hasPivot = false;
            return;
        }

        // Read the pivot once per model, so the turn stays about the same point while it spins.
        if (!hasPivot || pivotModel != model)
        {
            pivot = BoundsCenter(model);
            pivotModel = model;
            hasPivot = true;
        }

        // Unscaled time keeps the turn rate independent of Time.timeScale; at spin 0.5 and
        // topSpeed 90, a 1/60 s frame turns 0.75 degrees.
        float deg = spin * topSpeed * Time.unscaledDeltaTime;
        // Rotating about a world point moves the position as well as the rotation, so the mesh
        // centre stays put even when the object's origin is off to one side.
        model.transform.RotateAround(pivot, Vector3.up, deg);
        degreesTurned += deg;
    }

    /// <summary>
    /// Where the model sits, for the pivot: the union of the bounds of its enabled mesh renderers, or the
    /// model's position when none of them is enabled.
    /// </summary>
    private static Vector3 BoundsCenter(GameObject model)
    {
        // false excludes inactive children; disabled renderers and non-mesh renderers, such as
        // particle or line renderers, are filtered below.
        Renderer[] rs = model.GetComponentsInChildren<Renderer>(false);
        bool any = false;
        // The first qualifying renderer replaces this seed instead of encapsulating it, so the
        // object's own origin never stretches the bounds.
        Bounds b = new Bounds(model.transform.position, Vector3.zero);
        for (int i = 0; i < rs.Length; i++)
        {
            if (rs[i] == null || !rs[i].enabled)
                continue;
            if (!(rs[i] is MeshRenderer) && !(rs[i] is SkinnedMeshRenderer))
                continue;
            if (!any)
            {
                b = rs[i].bounds;
                any = true;
            }
            else
                b.Encapsulate(rs[i].bounds);
        }
        if (!any)
            return model.transform.position;
        return b.center;
    }
}
