using System.Collections.Generic;

/// <summary>
/// Turns the installed-model lists from ComfyUI's object_info into the models the Edit graph runs.
/// Pure logic, with no server needed. Prefers a 2511 diffusion model over a 2509 one (and a
/// lightning-distilled one among those), an fp8 text encoder, and the qwen_image_vae. Returns the
/// missing things named rather than picking a mismatched set.
/// </summary>
public static class ComfyUiEditModelPicker
{
    public const string DownloadHint =
        "For the Edit mode, ComfyUI needs Qwen-Image-Edit: a qwen_image_edit_2511 " +
        "diffusion model (models/diffusion_models), qwen_2.5_vl_7b text encoder " +
        "(models/text_encoders), qwen_image_vae (models/vae), and for speed a Qwen-Image-Edit-2511-" +
        "Lightning-4steps LoRA (models/loras). ComfyUI's own Qwen Image Edit template " +
        "downloads them.";

    public static ComfyUiEditModels Pick(List<string> unets, List<string> clips, List<string> vaes,
                                         List<string> loras)
    {
        var m = new ComfyUiEditModels();
        m.unet = Best(unets, new[] { "qwen", "edit" }, new[] { "2511", "2509" }, "lightning");
        m.clip = Best(clips, new[] { "qwen", "vl" }, new[] { "fp8", "" }, "");
        m.vae = Best(vaes, new[] { "qwen" }, new[] { "qwen_image_vae", "" }, "");

        var missing = new List<string>();
        if (m.unet.Length == 0) missing.Add("a Qwen-Image-Edit diffusion model");
        if (m.clip.Length == 0) missing.Add("the qwen_2.5_vl text encoder");
        if (m.vae.Length == 0) missing.Add("the qwen_image VAE");
        // Any missing piece returns at once with an error, so a partial set is never handed to the
        // graph.
        if (missing.Count > 0)
        {
            m.error = "ComfyUI is missing " + string.Join(", ", missing.ToArray()) + ". " + DownloadHint;
            return m;
        }

        string low = m.unet.ToLowerInvariant();
        if (low.Contains("lightning"))
        {
            // A lightning-distilled diffusion model needs no LoRA: CFG 1 and the step count its name says.
            m.lora = "";
            // A name without 8step is assumed to be the 4-step distill.
            m.steps = low.Contains("8step") ? 8 : 4;
            m.cfg = 1f;
            return m;
        }

        // Otherwise look for a lightning LoRA matching the model's generation, then any Qwen lightning LoRA.
        string step = low.Contains("2511") ? "2511" : low.Contains("2509") ? "2509" : "";
        string edit = Best(loras, new[] { "lightning", "edit" }, new[] { step.Length > 0 ? step : "edit", "" }, "4step");
        if (edit.Length == 0)
            edit = Best(loras, new[] { "qwen", "lightning" }, new[] { "4step", "" }, "");
        if (edit.Length > 0)
        {
            m.lora = edit;
            m.steps = edit.ToLowerInvariant().Contains("8step") ? 8 : 4;
            m.cfg = 1f;
        }
        else
        {
            // No distill at all: the full-step base settings.
            m.lora = "";
            // Without any step distill, 30 steps at CFG 4 are used instead of the lightning 4
            // steps at CFG 1.
            m.steps = 30;
            m.cfg = 4f;
        }
        return m;
    }

    /// <summary>
    /// The highest-tier file whose every must-have is in its name, plus an optional bonus for one the
    /// graph would rather have (e.g. which step-distill). Ties broken by earlier list order, which is
    /// the order ComfyUI lists them in and so is stable.
    /// </summary>
    public static string Best(List<string> names, string[] must, string[] tiers, string bonus)
    {
        // A null list, from a node the server lacks, picks nothing rather than throwing.
        if (names == null) return "";
        string best = "";
        int bestScore = int.MinValue;
        for (int i = 0; i < names.Count; i++)
        {
            string n = names[i] ?? "";
            string low = n.ToLowerInvariant();
            bool ok = true;
            for (int k = 0; k < must.Length; k++)
                if (!low.Contains(must[k])) { ok = false; break; }
            if (!ok) continue;
            // Tier 0 is the most preferred. A file matching no tier is still usable (last place).
            int tier = tiers.Length;
            for (int t = 0; t < tiers.Length; t++)
                if (tiers[t].Length == 0 || low.Contains(tiers[t])) { tier = t; break; }
            // Tiers are ten points apart and the bonus only five, so a bonus never lifts a file
            // above a better tier: tier 0 scores 20, tier 1 with bonus scores 15.
            int score = (tiers.Length - tier) * 10;
            if (bonus.Length > 0 && low.Contains(bonus)) score += 5;
            // A strict greater-than keeps the first of equal scores, so ties go to list order.
            if (score > bestScore) { bestScore = score; best = n; }
        }
        return best;
    }
}
