using UnityEngine;

/// <summary>
/// Polytoria's designated clothing regions on the 1024x1024 template, as (x, y from the top-left) - the same
/// coordinate convention as the template PNGs.
/// </summary>
public static class PolytoriaTemplateMap
{
    public enum Part { None, Head, Torso, LeftArm, RightArm, LeftLeg, RightLeg }

    public const int CanvasSize = 1024;

    /// <summary>The parts that carry clothing.</summary>
    public static readonly Part[] ClothingParts =
        { Part.Torso, Part.LeftArm, Part.RightArm, Part.LeftLeg, Part.RightLeg };

    // Rects per clothing part, front then back, in template coordinates (y from the top).
    public static readonly RectInt[] TorsoRects    = { new RectInt(351, 7, 322, 482), new RectInt(439, 519, 146, 290) };
    /// <summary>
    /// Each arm and leg has a single rect, so RectsForPart returns one entry for them and two only
    /// for the torso.
    /// </summary>
    public static readonly RectInt[] RightArmRects = { new RectInt(6, 7, 264, 418) };
    public static readonly RectInt[] LeftArmRects  = { new RectInt(754, 7, 264, 418) };
    public static readonly RectInt[] RightLegRects = { new RectInt(14, 597, 256, 420) };
    public static readonly RectInt[] LeftLegRects  = { new RectInt(754, 597, 256, 420) };

    /// <summary>
    /// Rects for a part, front then back; empty for a part without a clothing region.
    /// </summary>
    public static RectInt[] RectsForPart(Part part)
    {
        switch (part)
        {
            case Part.Torso: return TorsoRects;
            case Part.LeftArm: return LeftArmRects;
            case Part.RightArm: return RightArmRects;
            case Part.LeftLeg: return LeftLegRects;
            case Part.RightLeg: return RightLegRects;
            // None and Head fall here: the caller gets a fresh empty array, never null, and can
            // loop over it without a check.
            default: return new RectInt[0];
        }
    }

    /// <summary>
    /// Classify an avatar mesh submesh by name, ignoring case, spaces, underscores, dashes and dots.
    /// Anything unrecognised stays None.
    /// </summary>
    public static Part PartForSubmeshName(string name)
    {
        if (string.IsNullOrEmpty(name)) return Part.None;
        // Separators are stripped first so "Left_Arm", "left arm" and "LEFT-ARM" all become
        // "leftarm".
        string n = name.ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "").Replace(".", "");
        // Limbs are tested before "torso" and "head", so a name holding both, such as
        // "torsoleftarm", counts as the limb.
        if (n.Contains("leftarm")) return Part.LeftArm;
        if (n.Contains("rightarm")) return Part.RightArm;
        if (n.Contains("leftleg")) return Part.LeftLeg;
        if (n.Contains("rightleg")) return Part.RightLeg;
        if (n.Contains("torso")) return Part.Torso;
        if (n.Contains("head")) return Part.Head;
        return Part.None;
    }

    /// <summary>
    /// Flips a rect's top-left y into Unity's bottom-left texture y. Example: the back torso rect
    /// (y 519, height 290) gives 1024 - 519 - 290 = 215.
    /// </summary>
    public static int ToUnityY(RectInt templateRect)
    {
        return CanvasSize - templateRect.y - templateRect.height;
    }
}
