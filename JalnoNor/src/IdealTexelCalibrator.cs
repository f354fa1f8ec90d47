using UnityEngine;

/// <summary>
/// The one place the Ideal Texels scale and target are set. The scale (model units per metre)
/// comes from the on-screen ruler or from the model's typed real height; the target (px/m) can
/// be read off the view: a texture is ideal when, seen from your closest working view, one texel
/// lands on about one screen pixel, so the "close" reading is the screen's pixels per metre at
/// that view and the "typical" reading the same at your usual distance.
/// </summary>
public class IdealTexelCalibrator : MonoBehaviour
{
    public IdealTexelRulerOverlay ruler;
    public IdealTexelHeightRulerOverlay heightRuler;
    public IdealTexelScanner scanner;
    public Camera viewCamera;

    public float closeReading;
    public float typicalReading;
    /// <summary>True while the tune overlay is up.</summary>
    public bool tuning;

    public event System.Action OnChanged;

    public float UnitsPerMeter { get { return scanner != null ? scanner.unitsPerMeter : 0f; } }

    /// <summary>Scale from the ruler's span; false when an end is off the model.</summary>
    public bool UseRuler()
    {
        float units = ruler != null ? ruler.MeasuredUnits() : 0f;
        if (units <= 0f) return false;
        SetUnitsPerMeter(units);
        return true;
    }

    /// <summary>Scale from the model's real height in metres.</summary>
    public bool UseHeight(float meters)
    {
        if (heightRuler == null || meters <= 0f) return false;
        heightRuler.realHeightMeters = meters;
        float upm = heightRuler.UnitsPerMeterFromHeight();
        if (upm <= 0f) return false;
        SetUnitsPerMeter(upm);
        return true;
    }

    public void SetUnitsPerMeter(float upm)
    {
        if (scanner != null) scanner.unitsPerMeter = upm;
        if (heightRuler != null) heightRuler.unitsPerMeter = upm;
        Changed();
    }

    public void SetTarget(float pxPerMeter)
    {
        if (scanner == null || pxPerMeter <= 0f) return;
        scanner.target = pxPerMeter;
        Changed();
    }

    /// <summary>
    /// Screen pixels covering one real metre at the model's centre from the current view, or 0
    /// when there is no camera or model.
    /// </summary>
    public float ScreenPixelsPerMeter()
    {
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (cam == null) return 0f;
        Bounds b;
        if (heightRuler == null || !heightRuler.ModelBounds(out b)) return 0f;
        float unitsPerMetre = scanner != null && scanner.unitsPerMeter > 1e-9f ? scanner.unitsPerMeter : 1f;
        float pxPerUnit;
        if (cam.orthographic)
        {
            pxPerUnit = cam.pixelHeight / Mathf.Max(1e-6f, cam.orthographicSize * 2f);
        }
        else
        {
            float dist = Vector3.Dot(b.center - cam.transform.position, cam.transform.forward);
            if (dist <= 1e-6f) return 0f;
            pxPerUnit = cam.pixelHeight / (2f * dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
        }
        return pxPerUnit * unitsPerMetre;
    }

    public void TakeCloseReading() { closeReading = ScreenPixelsPerMeter(); Changed(); }
    public void TakeTypicalReading() { typicalReading = ScreenPixelsPerMeter(); Changed(); }

    /// <summary>The close reading when taken, else the typical one, else the current target.</summary>
    public float SuggestedTarget()
    {
        if (closeReading > 0f) return closeReading;
        if (typicalReading > 0f) return typicalReading;
        return scanner != null ? scanner.target : 0f;
    }

    public void ApplySuggestedTarget() { SetTarget(SuggestedTarget()); }

    /// <summary>Carry the calibration into the project file's ideal-texel fields.</summary>
    public void SaveTo(ProjectData data)
    {
        if (data == null) return;
        data.idealTexelUnitsPerMeter = UnitsPerMeter;
        data.idealTexelTarget = scanner != null ? scanner.target : 0f;
        data.idealTexelCloseReading = closeReading;
        data.idealTexelTypicalReading = typicalReading;
    }

    /// <summary>Restore from a project file; zero fields keep the current values.</summary>
    public void LoadFrom(ProjectData data)
    {
        if (data == null) return;
        if (data.idealTexelUnitsPerMeter > 0f) SetUnitsPerMeter(data.idealTexelUnitsPerMeter);
        if (data.idealTexelTarget > 0f) SetTarget(data.idealTexelTarget);
        closeReading = data.idealTexelCloseReading;
        typicalReading = data.idealTexelTypicalReading;
        Changed();
    }

    void Changed()
    {
        if (OnChanged != null) OnChanged();
    }
}
