/*
 * Holds one set of model file names, steps, cfg and two flags, plus error and url text; Describe
 * joins them all into a single line.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ComfyUiEditModels
{
    public bool plusEncoder;
    public bool cfgNorm;

    public string unet = "";
    public string clip = "";
    public string vae = "";
    public string lora = "";
    public int steps = 4;
    public float cfg = 1f;
    public string error = "";
    public string url = "";

    public string Describe()
    {
        // An empty lora prints as "(none)", and cfg keeps at most one decimal, so 1f prints as
        // "1".
        return "unet=" + unet + " clip=" + clip + " vae=" + vae + " lora="
            + (lora.Length > 0 ? lora : "(none)") + " steps=" + steps
            + " cfg=" + cfg.ToString("0.#") + " plus=" + plusEncoder + " cfgNorm=" + cfgNorm;
    }
}
