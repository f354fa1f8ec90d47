// The project's in-memory Rhino 3dm document: version, units, layers, materials, meshed objects and what was skipped.
using System.Collections.Generic;

public class RhinoDocument
{
    public int version;
    public string name = "";
    /// <summary>Rhino's unit system number (4 = meters, the default when the file says nothing).</summary>
    public int unitSystem = 4;
    /// <summary>Meters per unit when the unit system is custom (11).</summary>
    public double customMetersPerUnit = 1.0;
    public List<RhinoLayer> layers = new List<RhinoLayer>();
    public List<RhinoMaterial> materials = new List<RhinoMaterial>();
    public List<RhinoObject> objects = new List<RhinoObject>();
    /// <summary>Objects not imported, counted by kind.</summary>
    public Dictionary<string, int> skipped = new Dictionary<string, int>();

    public void Skip(string kind)
    {
        int n;
        skipped.TryGetValue(kind, out n);
        skipped[kind] = n + 1;
    }

    private static readonly string[] UnitNames =
    {
        "no units", "microns", "millimeters", "centimeters", "meters", "kilometers", "microinches", "mils",
        "inches", "feet", "miles", "custom units", "angstroms", "nanometers", "decimeters", "dekameters",
        "hectometers", "megameters", "gigameters", "yards", "printer points", "printer picas", "nautical miles",
        "astronomical units", "light years", "parsecs"
    };

    private static readonly double[] UnitMeters =
    {
        1.0, 1e-6, 1e-3, 1e-2, 1.0, 1e3, 2.54e-8, 2.54e-5,
        0.0254, 0.3048, 1609.344, 1.0, 1e-10, 1e-9, 0.1, 10.0,
        100.0, 1e6, 1e9, 0.9144, 0.0254 / 72.0, 0.0254 / 6.0, 1852.0,
        1.495978707e11, 9.4607304725808e15, 3.08567758149137e16
    };

    public string UnitsName()
    {
        return unitSystem >= 0 && unitSystem < UnitNames.Length ? UnitNames[unitSystem] : "unknown units";
    }

    /// <summary>The length of one model unit in meters ("no units" and unknown systems count as meters).</summary>
    public double MetersPerUnit()
    {
        if (unitSystem == 11) return customMetersPerUnit > 0.0 ? customMetersPerUnit : 1.0;
        return unitSystem >= 0 && unitSystem < UnitMeters.Length ? UnitMeters[unitSystem] : 1.0;
    }
}
