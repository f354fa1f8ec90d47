using UnityEngine;

/// <summary>
/// How a material stroke's coverage edge is shaped in the decal compositor: hardened to a cut
/// (with a small feather) or left soft, kept between sessions.
/// </summary>
public class MaterialStrokeCoverage : MonoBehaviour
{
    const string P = "smp.materialcoverage.";

    public bool harden = true;
    /// <summary>Coverage below this is cut away (0..1).</summary>
    public float cut = 0.5f;
    /// <summary>Width of the soft band round the cut.</summary>
    public float feather = 0.03f;

    void Awake()
    {
        harden = PlayerPrefs.GetInt(P + "harden", harden ? 1 : 0) != 0;
        cut = Mathf.Clamp01(PlayerPrefs.GetFloat(P + "cut", cut));
        feather = Mathf.Clamp(PlayerPrefs.GetFloat(P + "feather", feather), 0.001f, 0.5f);
    }

    public void Set(bool hardenEdges, float cutAt, float featherWidth)
    {
        harden = hardenEdges;
        cut = Mathf.Clamp01(cutAt);
        feather = Mathf.Clamp(featherWidth, 0.001f, 0.5f);
        PlayerPrefs.SetInt(P + "harden", harden ? 1 : 0);
        PlayerPrefs.SetFloat(P + "cut", cut);
        PlayerPrefs.SetFloat(P + "feather", feather);
        PlayerPrefs.Save();
    }

    /// <summary>1 when the shader should harden coverage, 0 when it should not.</summary>
    public float ShaderFlag()
    {
        return harden ? 1f : 0f;
    }

    public float CutValue()
    {
        return cut;
    }

    public float FeatherValue()
    {
        return feather;
    }
}
