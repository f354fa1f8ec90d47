using UnityEngine;

/// <summary>
/// The model's real-world scale: millimetres per model unit from a Measure calibration, and the
/// figure a resize set for export. 0 means not set; a resize outranks a calibration where the
/// two are read together (ExportMeasuredScale).
/// </summary>
public class MeasureState : MonoBehaviour
{
    public float mmPerUnit;
    public float exportMmPerUnit;

    public bool Calibrated()
    {
        return mmPerUnit > 0f;
    }

    public bool ExportResized()
    {
        return exportMmPerUnit > 0f;
    }

    /// <summary>Calibrates from a ruler: <paramref name="units"/> model units measure
    /// <paramref name="realMm"/> millimetres. False when either is not positive.</summary>
    public bool Calibrate(float units, float realMm)
    {
        if (units <= 0f || realMm <= 0f || float.IsNaN(units) || float.IsNaN(realMm)) return false;
        mmPerUnit = realMm / units;
        return true;
    }

    public void ClearCalibration()
    {
        mmPerUnit = 0f;
    }

    public void SetExportScale(float mm)
    {
        exportMmPerUnit = mm > 0f ? mm : 0f;
    }

    /// <summary>Reads both figures from a loaded project.</summary>
    public void LoadFrom(ProjectData p)
    {
        if (p == null) return;
        mmPerUnit = Mathf.Max(0f, p.measureMmPerUnit);
        exportMmPerUnit = Mathf.Max(0f, p.measureExportMmPerUnit);
    }

    public void SaveTo(ProjectData p)
    {
        if (p == null) return;
        p.measureMmPerUnit = mmPerUnit;
        p.measureExportMmPerUnit = exportMmPerUnit;
    }
}
