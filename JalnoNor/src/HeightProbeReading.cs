using System.Collections.Generic;
using System.Text;

/// <summary>
/// What HeightMapProbe read off one material: the shader's height settings, the map's size and
/// mips, the slope statistics HeightProbeAnalyzer measured in the probe window, and the verdict.
/// </summary>
public class HeightProbeReading
{
    public string note = "";
    public float hasHeight;
    public float heightBase = 0.5f;
    public float bumpStrength;
    public float parallaxScale;
    public int width;
    public int height;
    public int mipCount;

    /// <summary>False until the window was measured.</summary>
    public bool valid;
    /// <summary>Share of sampled texels with any slope (0..1).</summary>
    public float slopeCoverage;
    /// <summary>95th percentile of the normal's tilt from straight up, in degrees.</summary>
    public float tiltP95Degrees;
    /// <summary>Typical distance between features (bumps), in texels.</summary>
    public float featureWavelengthTexels;
    /// <summary>How many features span the map's width.</summary>
    public float featuresAcrossMap;

    public bool passed;
    public List<string> failures = new List<string>();

    public string Report()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("HEIGHT PROBE: ").Append(passed ? "PASS" : "FAIL");
        if (!string.IsNullOrEmpty(note)) sb.Append(" - ").Append(note);
        sb.Append("\n  map ").Append(width).Append("x").Append(height).Append(", mips ").Append(mipCount)
          .Append(", _HasHeight ").Append(hasHeight.ToString("0.##"))
          .Append(", _HeightBase ").Append(heightBase.ToString("0.###"))
          .Append(", _BumpStrength ").Append(bumpStrength.ToString("0.###"))
          .Append(", _ParallaxScale ").Append(parallaxScale.ToString("0.###"));
        if (valid)
        {
            sb.Append("\n  slope coverage ").Append((slopeCoverage * 100f).ToString("0.#")).Append("%")
              .Append(", p95 tilt ").Append(tiltP95Degrees.ToString("0.#")).Append(" deg")
              .Append(", feature wavelength ").Append(featureWavelengthTexels.ToString("0.#")).Append(" texels")
              .Append(", ").Append(featuresAcrossMap.ToString("0.#")).Append(" features across the map");
        }
        for (int i = 0; i < failures.Count; i++) sb.Append("\n  - ").Append(failures[i]);
        return sb.ToString();
    }
}
