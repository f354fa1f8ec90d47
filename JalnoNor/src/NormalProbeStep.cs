using UnityEngine;

/// <summary>
/// One step of the normal-map probe: a labelled combination of the red/blue channel swap
/// and the sRGB-undo setting, plus the expected result and the question the step answers.
/// </summary>
public class NormalProbeStep
{
    /// <summary>
    /// Both flags default to ON, so a step built with the parameterless constructor probes with the
    /// red/blue swap and the sRGB undo enabled.
    /// </summary>
    public string label = "";
    public bool swapNormalRedBlue = true;
    public bool decodeNormalAsSrgb = true;
    /// <summary>Model to re-parse for this run - empty means the current one.</summary>
    public string modelPath = "";
    /// <summary>Expected result of this step.</summary>
    public string expectation = "";
    public string question = "";

    public NormalProbeStep() { }

    public NormalProbeStep(string stepLabel, bool swap, bool srgb, string expect, string why)
    {
        label = stepLabel;
        swapNormalRedBlue = swap;
        decodeNormalAsSrgb = srgb;
        expectation = expect;
        question = why;
    }

    /// <summary>
    /// Example: label "B" with swap off and the sRGB undo on gives "B (swap=OFF, srgbUndo=ON)".
    /// </summary>
    public override string ToString() =>
        label + " (swap=" + (swapNormalRedBlue ? "ON" : "OFF") +
        ", srgbUndo=" + (decodeNormalAsSrgb ? "ON" : "OFF") + ")";
}
