using UnityEngine;

/// <summary>
/// Builds the wording the image service is given: the user's text, then a
/// guard that keeps the model restoring the capture rather than describing or
/// recomposing it, plus a clay guard when the capture is the clay render.
/// </summary>
public static class NanoBananaPrompt
{
    /// <summary>What the user sees in the box the first time JalnoNor runs.</summary>
    public const string DefaultUser =
        "Upscale this surface patch and make it look photorealistic. "
        + "Add fine, believable material detail - grain, wear, small imperfections - "
        + "and keep the colors it already has.";

    /// <summary>
    /// Framing lock. The capture is a billboard that is sampled straight back
    /// onto the texture, so anything the model changes - a zoom, a drifted
    /// crop, a re-centred subject - lands as a seam or a jump between this
    /// patch and the paint around it. Say explicitly that the frame is
    /// load-bearing; models otherwise treat it as a suggestion.
    /// </summary>
    public const string Guard =
        "Return a single image. Keep the exact same framing, composition, scale, "
        + "rotation and proportions as the input - every feature must stay at the "
        + "same position in the frame. Fill the whole frame edge to edge. Do not add, "
        + "remove or move any objects, do not crop, do not zoom, do not add borders, "
        + "text, watermarks, drop shadows or a background. This is a flat texture "
        + "patch, not a scene.";

    /// <summary>The guard that goes with a style-swatch second image. A bare second image with no
    /// instruction is exactly what produced the "dark collage": the model had nothing telling it
    /// the new image was a look to match rather than scene content, so it fused the two.</summary>
    public const string StyleRefGuard =
        "The image above is the patch to work on. The NEXT image is a STYLE REFERENCE ONLY. "
        + "Match its grain, color palette, contrast, sharpness and surface finish so the two "
        + "look like the same material photographed the same way. Do NOT copy its shapes, objects, "
        + "markings or composition, and do not blend it into the result - take the look, nothing else.";

    /// <summary>Appended when the capture is the clay render, which is shape
    /// with no color at all: the model must not read the gray as the surface.</summary>
    public const string ClayGuard =
        "The input is an untextured gray clay render: it shows SHAPE ONLY. Its gray "
        + "shading is studio lighting, not the surface color. Keep every edge, panel "
        + "line, joint and silhouette exactly where it is, and give the surfaces real "
        + "materials and colors as asked above.";

    /// <param name="clay">True when the capture is the clay render rather than the painted model.</param>
    public static string Compose(string userText, bool clay)
    {
        string u = (userText == null) ? "" : userText.Trim();
        if (u.Length == 0) u = DefaultUser;
        // The user text comes first and the guards after it; a blank user text becomes
        // DefaultUser.
        return u + "\n\n" + Guard + (clay ? "\n\n" + ClayGuard : "");
    }

    /// <summary>
    /// Same as Compose(userText, false).
    /// </summary>
    public static string Compose(string userText)
    {
        string u = (userText == null) ? "" : userText.Trim();
        if (u.Length == 0) u = DefaultUser;
        return u + "\n\n" + Guard;
    }
}
